/*
 * Runs the clan screens: the membership panels, the create and rename form, the clan profile and
 * the preview of another clan, the admin settings (members, roles, clan type, avatar, leaving) and
 * the join-application tab. Most actions post HTTP forms and read a JSON status back. Clan
 * creation and clan-type changes go over the WebSocket held by Menu, and replies are matched to
 * their callbacks by a requestId kept in pending dictionaries. Member lists are fetched a page at
 * a time, sorted, cached per view and rendered a page at a time as a scroll nears its bottom.
 * Menu, set through SetMenu, supplies the current clan id, role and type, and most actions return
 * early until it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace TallaFen.TS.Clan
{
/// <summary>
/// Nearly every inspector reference is null-checked before use, so an unassigned field skips that
/// piece of UI instead of throwing.
/// </summary>
public class ClanController : MonoBehaviour
{
    private const float ClanWsTimeoutSeconds = 6f;
    /// <summary>
    /// Used both as the server page limit in the members request and as the number of rows each
    /// scroll step appends. Changing it changes both at once.
    /// </summary>
    public const int MembersPageSize = 10;
    /// <summary>
    /// Gold charged by RenameClanCoroutine through the spend-gold request. The insufficient-gold
    /// text in TranslateCreateClanError repeats the same amount as a literal, so keep the two in
    /// step.
    /// </summary>
    private const int ClanCreationCost = 500;
    private const string ServerBase = "https://tallafen.example/TS/";

    // ===== УПРАВЛЕНИЕ АНИМИРОВАННЫМИ ПАНЕЛЯМИ =====
    /// <summary>
    /// CanvasGroup на UI клана: alpha 0 + blocksRaycasts off когда панель закрыта
    /// </summary>
    [Tooltip("CanvasGroup на UI клана: alpha 0 + blocksRaycasts off когда панель закрыта")]
    public CanvasGroup contentCanvasGroup;
    /// <summary>
    /// Hides the clan UI through the CanvasGroup and leaves the GameObject's active state alone, so
    /// coroutines started on it keep running. Alpha alone would leave an invisible panel that still
    /// takes clicks, which is why interactable and blocksRaycasts are switched along with it. With
    /// no CanvasGroup assigned this does nothing.
    /// </summary>
    public void SetContentVisible(bool visible)
    {
        if (contentCanvasGroup == null) return;
        contentCanvasGroup.alpha = visible ? 1f : 0f;
        contentCanvasGroup.interactable = visible;
        contentCanvasGroup.blocksRaycasts = visible;
    }

    public void OnPanelHidden()
    {
        SetContentVisible(false);
    }

    public void OnPanelShown()
    {
        SetContentVisible(true);
    }

    public GameObject notInClanPanel;
    public GameObject inClanPanel;
    public GameObject clanCreateController;
    public Button createClanButton;
    public Button findClanButton;
    public Button leaveClanButton;

    public Text titleLabel;
    public Button closeButton;
    public InputField tagField;
    public InputField nameClanField;
    public Button actionClanButton;
    public Text actionClanButtonText;
    public Text tagErrorText;
    public Text nameClanErrorText;
    public GameObject tagValidMarker;
    public GameObject clanNameValidMarker;
    public Image tagProgress;
    public GameObject nameProgress;

    public Image avatarClanImage;
    public Text clanTagText;
    public Text clanNameText;
    public Text clanMembersCountText;
    public Transform membersContentClan;
    public GameObject memberItemPrefab;

    public GameObject clanProfileCanvas;
    public RectTransform clanProfileCanvasRect;
    public Transform profileMembersContent;
    public GameObject profileMemberItemPrefab;
    public Text profileMemberCountText;
    /// <summary>Сколько участников клана в игре онлайн (из <c>PlayerStatusManager</c>).</summary>
    public Text profileOnlineMemberCountText;
    public Text profileClanNameText;
    public Text profileClanTagText;
    public Image profileClanAvatarImage;
    public Button profileCloseButton;
    public Sprite defaultClanProfileAvatar;

    public Button requestsTabButton;
    public Image requestsTabImage;
    public Text requestsTabText;
    public GameObject clanRequestsTabController;
    public Transform requestsContentTarget;
    public GameObject requestItemPrefab;
    public Text requestsCountText1;
    public Text requestsCountText2;
    public Text requestsInboundCountText;
    public GameObject emptyApplicationsView;

    public Transform membersContentTransform;
    public GameObject adminMemberItemPrefab;

    public Button avatarChangeButton;
    /// <summary>Кнопка «Исключить» — выключается для себя.</summary>
    public Button kickMemberButton;
    /// <summary>Кнопка «Передать права» — выключается для себя.</summary>
    public Button transferAdminButton;
    /// <summary>Кнопка «Повысить до Модератора» — выключается для себя.</summary>
    public Button promoteModeratorButton;
    /// <summary>Кнопка «Повысить до Офицера» — доступна только админу.</summary>
    public Button promoteOfficerButton;
    /// <summary>Кнопка «Понизить до Участника».</summary>
    public Button demoteToMemberButton;
    public Text selectedMemberNameText;
    public Text selectedMemberRoleText;
    public Image selectedMemberAvatarImage;
    public Image selectedMemberBackground;
    public InputField searchClanMemberInputField;
    public Button searchClanMemberButton;
    public Text ModeratorRole;
    public Text moderatorDescriptionText;
    public Text OfficerRole;
    public Text officerDescriptionText;
    public Text MemberRole;
    public Text memberDescriptionText;

    public Button openTypeButton;
    public Text openTypeLabel;
    public Text openTypeDescription;
    public Image openTypeIcon;
    public Button closedTypeButton;
    public Text closedTypeLabel;
    public Text closedTypeDescription;
    public Image closedTypeIcon;
    public Button applicationsTypeButton;
    public Text applicationsTypeLabel;
    public Text applicationsTypeDescription;
    public Image applicationsTypeIcon;

    /// <summary>
    /// User id, as a string, of the member picked in the admin list. The admin button lambdas read
    /// it at click time, so each click acts on whoever is selected at that moment, and empty means
    /// the click handlers return early.
    /// </summary>
    private string _selectedMemberId;
    private AdminPanelMemberItem _currentlySelectedAdminItem;
    /// <summary>
    /// Panel that was hidden when a profile or preview opened. RestorePreviewReturnPanel
    /// re-activates it and then nulls it.
    /// </summary>
    private GameObject _profileReturnPanel;
    private GameObject _currentApplicationsEmptyView;
    private bool _adminUiBound;
    private bool _settingsUiBound;
    /// <summary>
    /// Guards LoadApplicationsFromServer against overlapping loads, which would otherwise
    /// interleave their rows in the same container.
    /// </summary>
    private bool _applicationsLoadInProgress;
    private System.Action _onRequestsTabRequested;

    private Menu _menu;
    private bool _uiBound;
    private bool _isTagValid;
    private bool _isNameValid;
    private bool _createInProgress;
    /// <summary>
    /// True while inClanPanel shows another clan's header and members instead of the player's own.
    /// _foreignPreviewClanId holds that clan's id.
    /// </summary>
    private bool _foreignPreviewActive;
    private string _foreignPreviewClanId;
    /// <summary>
    /// Paging state for the main member list: rows shown, next server offset, and the clan the
    /// cache belongs to. A different clan id in a later load forces a reset.
    /// </summary>
    private int _membersDisplayed;
    private bool _membersFetchLoading;
    private int _membersServerOffset;
    private string _membersClanId;
    private bool _membersScrollHooked;
    private UnityAction<Vector2> _membersScrollListener;
    private int _profileDisplayed;
    private bool _profileFetchLoading;
    private int _profileServerOffset;
    private string _profileClanId;
    private bool _profileScrollHooked;
    private UnityAction<Vector2> _profileScrollListener;
    private int _adminDisplayed;
    private bool _adminScrollHooked;
    /// <summary>
    /// Set by the admin scroll handler when it runs out of cached members and asks the main list to
    /// fetch more. The page handler uses it to push the new members into the admin list as well.
    /// </summary>
    private bool _adminAwaitingMoreMembers;
    private System.Action _onFindClanRequested;
    private System.Action _onClanNameOrTagClicked;
    private bool _renameMode;

    /// <summary>
    /// requestId to callback for clan-type change requests sent over the WebSocket.
    /// OnClanTypeChangeWsResponse removes and invokes the matching entry.
    /// </summary>
    private readonly Dictionary<string, Action<JObject>> _pendingClanTypeChangeRequests = new Dictionary<string, Action<JObject>>();
    private readonly List<ClanMemberData> _sortedMembers = new List<ClanMemberData>();
    private bool _membersHasMore = true;
    private readonly List<ClanMemberData> _profileSortedMembers = new List<ClanMemberData>();
    private bool _profileHasMore = true;
    /// <summary>
    /// Full set of loaded members for the admin list. It is reassigned to a new list on every page,
    /// so a reference from GetAdminMembersSnapshot stops tracking later pages.
    /// </summary>
    private List<ClanMemberData> _lastAdminMembers = new List<ClanMemberData>();
    /// <summary>
    /// The filtered subset the admin list actually renders. FilterAdminMembers and each member page
    /// rebuild it.
    /// </summary>
    private readonly List<ClanMemberData> _adminDisplaySource = new List<ClanMemberData>();
    private readonly Dictionary<string, Action<JObject>> _pendingClanCreateRequests = new Dictionary<string, Action<JObject>>();

    /// <summary>
    /// Nulls the panel after showing it, so a second close does not re-activate a panel that
    /// something else has hidden since.
    /// </summary>
    private void RestorePreviewReturnPanel()
    {
        if (_profileReturnPanel != null)
        {
            _profileReturnPanel.SetActive(true);
            _profileReturnPanel = null;
        }
    }

    /// <summary>
    /// Открыт ли профиль клана: обычный — по активной панели; превью чужого клана — по флагу превью.
    /// </summary>
    public bool IsProfileOpen
    {
        // Checks the preview flag first because a preview is drawn in inClanPanel and leaves the
        // profile canvas inactive.
        get
        {
            if (_foreignPreviewActive)
            {
                return true;
            }

            if (clanProfileCanvas != null && clanProfileCanvas.activeSelf)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The bound flag is what keeps handlers from stacking: these AddListener calls do not clear
    /// earlier listeners, so a second call would fire each action twice. The member buttons pass
    /// _selectedMemberId through lambdas, so the id is read at click time and not at binding time.
    /// </summary>
    public void InitializeAdminUi()
    {
        if (_adminUiBound)
        {
            return;
        }

        _adminUiBound = true;

        if (avatarChangeButton != null)
        {
            avatarChangeButton.onClick.AddListener(() => StartCoroutine(CheckAdminRightsAndOpenAvatarChange()));
        }
        if (kickMemberButton != null)
        {
            kickMemberButton.onClick.AddListener(() => OnKickMemberClicked(_selectedMemberId));
        }
        if (transferAdminButton != null)
        {
            transferAdminButton.onClick.AddListener(() => OnTransferAdminClicked(_selectedMemberId));
        }
        if (promoteModeratorButton != null)
        {
            promoteModeratorButton.onClick.AddListener(() => OnPromoteToRoleClicked(_selectedMemberId, "moderator"));
        }
        if (promoteOfficerButton != null)
        {
            promoteOfficerButton.onClick.AddListener(() => OnPromoteToRoleClicked(_selectedMemberId, "officer"));
        }
        if (demoteToMemberButton != null)
        {
            demoteToMemberButton.onClick.AddListener(() => OnPromoteToRoleClicked(_selectedMemberId, "member"));
        }
        if (profileCloseButton != null)
        {
            profileCloseButton.onClick.AddListener(() => StartCoroutine(CloseProfileWithAnimation()));
        }
        if (searchClanMemberButton != null)
        {
            searchClanMemberButton.onClick.AddListener(OnSearchClanMemberClicked);
        }

        // Settings binding has its own once-only flag, so the call is harmless if
        // InitializeSettingsUi already ran.
        InitializeSettingsUi();
        UpdateRoleTexts();
        WireRequestsTabButton();
    }

    /// <summary>
    /// Stores the handler and rebinds the button. Because the listener reads the field at click
    /// time, a later call replaces the action without stacking listeners.
    /// </summary>
    public void WireRequestsTab(Action onTabOpened)
    {
        _onRequestsTabRequested = onTabOpened;
        WireRequestsTabButton();
    }

    private void WireRequestsTabButton()
    {
        if (requestsTabButton == null)
            return;

        // Clears first so both InitializeAdminUi and WireRequestsTab can call this and leave
        // exactly one listener.
        requestsTabButton.onClick.RemoveAllListeners();
        requestsTabButton.onClick.AddListener(() => _onRequestsTabRequested?.Invoke());
    }

    /// <summary>
    /// Отдельный лёгкий запрос только количества заявок.
    /// </summary>
    public void RefreshApplicationCountBadge()
    {
        StartClanCoroutine(FetchApplicationCountCoroutine());
    }

    /// <summary>
    /// Lightweight badge refresh: it uses the same applications request as the tab but only counts.
    /// An entry whose status is null, empty or "pending" counts. For statuses "pending", "" and
    /// "approved" the count is 2 and the badges read "+ 2". On a network failure the badges keep
    /// their old text.
    /// </summary>
    private System.Collections.IEnumerator FetchApplicationCountCoroutine()
    {
        if (_menu == null || string.IsNullOrEmpty(_menu.CurrentClanId))
        {
            ResetApplicationCounts();
            yield break;
        }

        WWWForm form = new WWWForm();
        form.AddField("clanId", _menu.CurrentClanId);

        // Started through StartClanCoroutine, so it can run on Menu while this object is inactive.
        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/load_clan_applications.php", form))
        {
            www.timeout = 12;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
                yield break;
            try
            {
                ClanApplicationList list = JsonUtility.FromJson<ClanApplicationList>(www.downloadHandler.text);
                int count = list?.applications?.Count(a =>
                    a != null && (string.IsNullOrEmpty(a.status) || a.status == "pending")) ?? 0;
                UpdateApplicationCounts(count);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ClanRequests] badge count parse: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// DestroyImmediate removes the rows in the same frame, so new rows instantiated right after
    /// are the only children. Walking from the last index down keeps the remaining indices valid as
    /// children are removed.
    /// </summary>
    private void ClearRequestsContainerImmediate()
    {
        if (requestsContentTarget == null)
            return;
        for (int i = requestsContentTarget.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(requestsContentTarget.GetChild(i).gameObject);
    }

    /// <summary>
    /// Очистка вкладки заявок (при гашении/выходе из клана — нельзя показывать чужие данные).
    /// </summary>
    public void ClearClanRequestsUi()
    {
        // Also destroys the empty-state placeholder and blanks the counters, so nothing from the
        // previous clan stays visible after leaving or switching.
        ClearRequestsContainerImmediate();
        if (_currentApplicationsEmptyView != null)
        {
            UnityEngine.Object.Destroy(_currentApplicationsEmptyView);
            _currentApplicationsEmptyView = null;
        }

        ResetApplicationCounts();
    }

    private void ResetApplicationCounts()
    {
        if (requestsCountText1 != null)
            requestsCountText1.text = "";
        if (requestsCountText2 != null)
            requestsCountText2.text = "";
        if (requestsInboundCountText != null)
            requestsInboundCountText.text = "";
    }

    /// <summary>
    /// For 3 the two tab badges read "+ 3" and the inbound counter reads "3". For 0 or a negative
    /// count all three are blanked instead of showing zero.
    /// </summary>
    private void UpdateApplicationCounts(int count)
    {
        string plusCount = count > 0 ? $"+ {count}" : "";
        string numberCount = count > 0 ? count.ToString() : "";
        if (requestsCountText1 != null)
            requestsCountText1.text = plusCount;
        if (requestsCountText2 != null)
            requestsCountText2.text = plusCount;
        if (requestsInboundCountText != null)
            requestsInboundCountText.text = numberCount;
    }

    public void SetRequestsTabInteractable(bool interactable)
    {
        if (requestsTabButton != null)
            requestsTabButton.interactable = interactable;
    }

    // ===== AdminPanel (Clan_Settings) =====
    public void InitializeSettingsUi()
    {
        // Binds the leave button and the three clan-type buttons once. Each type button is cleared
        // before binding, so its listener is not duplicated even when other code rebinds them.
        if (_settingsUiBound)
        {
            return;
        }

        _settingsUiBound = true;
        WireLeaveClanButton(OnLeaveClanClicked);

        if (openTypeButton != null)
        {
            openTypeButton.onClick.RemoveAllListeners();
            openTypeButton.onClick.AddListener(() => SetClanTypeFromUi("open"));
        }
        if (closedTypeButton != null)
        {
            closedTypeButton.onClick.RemoveAllListeners();
            closedTypeButton.onClick.AddListener(() => SetClanTypeFromUi("closed"));
        }
        if (applicationsTypeButton != null)
        {
            applicationsTypeButton.onClick.RemoveAllListeners();
            applicationsTypeButton.onClick.AddListener(() => SetClanTypeFromUi("application"));
        }

        // Order matters: RefreshClanTypeUi runs second and rewrites interactable by type (the
        // current type's button off, the others on), replacing the role result. SetClanTypeFromUi
        // checks the role again on click.
        RefreshRolePermissions();
        RefreshClanTypeUi();
    }

    /// <summary>
    /// Without a Menu the role is treated as "member", so the type buttons are disabled. Only admin
    /// and officer roles enable them.
    /// </summary>
    public void RefreshRolePermissions()
    {
        string role = _menu != null ? _menu.CurrentUserClanRole : "member";
        bool canChange = role == "admin" || role == "officer";

        if (openTypeButton != null) openTypeButton.interactable = canChange;
        if (closedTypeButton != null) closedTypeButton.interactable = canChange;
        if (applicationsTypeButton != null) applicationsTypeButton.interactable = canChange;
    }

    public void RefreshClanTypeUi()
    {
        // Without a Menu the type is treated as "open".
        string type = _menu != null ? _menu.CurrentClanType : "open";
        UpdateClanTypeButtons(type);
        UpdateClanTypeDisplay(type);
    }

    /// <summary>
    /// Pulls role names and descriptions from ClanRoleInfo, so the labels follow whatever that
    /// class returns. A description is set only when its role label is assigned.
    /// </summary>
    public void UpdateRoleTexts()
    {
        if (ModeratorRole != null)
        {
            ModeratorRole.text = ClanRoleInfo.GetName("moderator");
            if (moderatorDescriptionText != null)
                moderatorDescriptionText.text = ClanRoleInfo.GetDescription("moderator");
        }
        if (OfficerRole != null)
        {
            OfficerRole.text = ClanRoleInfo.GetName("officer");
            if (officerDescriptionText != null)
                officerDescriptionText.text = ClanRoleInfo.GetDescription("officer");
        }
        if (MemberRole != null)
        {
            MemberRole.text = ClanRoleInfo.GetName("member");
            if (memberDescriptionText != null)
                memberDescriptionText.text = ClanRoleInfo.GetDescription("member");
        }
    }

    #region Профиль клана

    /// <summary>
    /// With no profile canvas assigned, the clan falls back to the inClanPanel preview and the
    /// return panel is kept for when the preview closes. A null clan does nothing.
    /// </summary>
    public void ShowProfileCanvas(ClanData clan, GameObject returnPanel = null)
    {
        if (clan == null)
        {
            return;
        }

        // Если UI профиля не подключён — показываем превью через inClan_panel
        if (clanProfileCanvas == null)
        {
            _profileReturnPanel = returnPanel;
            ShowForeignClanPreview(clan);
            return;
        }

        // The return panel is hidden while the profile is shown and comes back through
        // RestorePreviewReturnPanel on close.
        _profileReturnPanel = returnPanel;

        if (_profileReturnPanel != null)
        {
            _profileReturnPanel.SetActive(false);
        }

        clanProfileCanvas.SetActive(true);

        if (profileClanNameText != null)
            profileClanNameText.text = clan.clan_name;

        if (profileClanTagText != null)
            profileClanTagText.text = clan.clan_tag;

        if (profileClanAvatarImage != null)
        {
            // With no avatar URL the default sprite is set, so the previous clan's avatar does not
            // linger.
            if (!string.IsNullOrEmpty(clan.avatar_url))
                StartClanCoroutine(LoadClanAvatar(clan.avatar_url, profileClanAvatarImage));
            else
                profileClanAvatarImage.sprite = defaultClanProfileAvatar;
        }

        // Загружаем участников профиля
        string profileClanId = !string.IsNullOrEmpty(clan.id) ? clan.id : clan.clan_id;
        if (!string.IsNullOrEmpty(profileClanId))
            LoadProfileMembers(profileClanId, true);

        // Запускаем анимацию появления профиля
        if (clanProfileCanvasRect != null)
            StartCoroutine(AnimateProfileIn());
    }

    /// <summary>
    /// Превью чужого клана из другой панели: панель скрывается и вернётся при закрытии превью.
    /// </summary>
    public void OpenProfileFromPanel(ClanData clan, GameObject returnPanel)
    {
        if (clan == null)
            return;

        _profileReturnPanel = returnPanel;

        if (_profileReturnPanel != null)
            _profileReturnPanel.SetActive(false);

        if (_menu != null)
        {
            if (_menu.clanController != null)
                _menu.clanController.SetActive(true);
            if (_menu.clanTabController != null)
                _menu.clanTabController.SetActive(true);
        }

        ShowForeignClanPreview(clan);
    }

    /// <summary>
    /// Мгновенное закрытие профиля: скрыть canvas/превью и вернуть панель, с которой открыли.
    /// </summary>
    public void CloseProfileImmediate()
    {
        if (_foreignPreviewActive)
        {
            ExitForeignPreviewMode();
            return;
        }

        if (clanProfileCanvas != null)
        {
            clanProfileCanvas.SetActive(false);
        }

        RestorePreviewReturnPanel();
    }

    /// <summary>
    /// Закрыть активный профиль (анимацией) и вернуть панель, с которой он открылся.
    /// </summary>
    public System.Collections.IEnumerator CloseProfileIfOpen()
    {
        if (_foreignPreviewActive)
        {
            ExitForeignPreviewMode();
            yield break;
        }

        if (clanProfileCanvas == null || !clanProfileCanvas.activeSelf)
            yield break;

        yield return CloseProfileWithAnimation();
    }

    /// <summary>
    /// Slides the canvas in from the right edge (x = Screen.width) to 0 over 0.4 s while fading
    /// alpha from 0 to 1, with SmoothStep easing. At 0.2 s the ratio is 0.5, SmoothStep gives 0.5,
    /// so the panel is halfway across at alpha 0.5. A CanvasGroup is added if the canvas has none.
    /// </summary>
    private System.Collections.IEnumerator AnimateProfileIn()
    {
        if (clanProfileCanvasRect == null)
            yield break;

        float duration = 0.4f;
        float elapsed = 0f;
        Vector2 startPos = new Vector2(Screen.width, 0f);
        Vector2 endPos = Vector2.zero;
        clanProfileCanvasRect.anchoredPosition = startPos;

        CanvasGroup canvasGroup = clanProfileCanvas.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = clanProfileCanvas.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            clanProfileCanvasRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
            yield return null;
        }

        // Writes the exact end values after the loop, whatever the last frame's timing was.
        clanProfileCanvasRect.anchoredPosition = endPos;
        canvasGroup.alpha = 1f;
    }

    /// <summary>
    /// Slides from wherever the canvas currently is to the right edge over 0.3 s, fading to 0.
    /// CloseProfileImmediate then deactivates it. The off-screen position and zero alpha stay
    /// behind and are reset by the next AnimateProfileIn.
    /// </summary>
    private System.Collections.IEnumerator CloseProfileWithAnimation()
    {
        if (clanProfileCanvasRect == null)
        {
            CloseProfileImmediate();
            yield break;
        }

        float duration = 0.3f;
        float elapsed = 0f;
        Vector2 startPos = clanProfileCanvasRect.anchoredPosition;
        Vector2 endPos = new Vector2(Screen.width, 0f);

        CanvasGroup canvasGroup = clanProfileCanvas.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = clanProfileCanvas.AddComponent<CanvasGroup>();

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            clanProfileCanvasRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
            yield return null;
        }

        CloseProfileImmediate();
    }
    #endregion

    #region AdminPanel (Settings)

    /// <summary>
    /// Runs on this component directly, so it needs the object active. The badge refresh uses
    /// StartClanCoroutine instead.
    /// </summary>
    public void LoadApplications()
    {
        StartCoroutine(LoadApplicationsFromServer());
    }

    /// <summary>
    /// Выбрать участника для админ-меню
    /// </summary>
    public void SelectAdminMember(AdminPanelMemberItem item, ClanMemberData data)
    {
        if (data == null) return;

        // Снимаем выделение с предыдущего
        if (_currentlySelectedAdminItem != null && _currentlySelectedAdminItem != item)
        {
            _currentlySelectedAdminItem.SetSelected(false);
        }

        // Устанавливаем выделение на новый
        _currentlySelectedAdminItem = item;
        _currentlySelectedAdminItem?.SetSelected(true);

        // Обновляем информацию о выбранном участнике
        if (selectedMemberNameText != null)
            selectedMemberNameText.text = data.username;

        if (selectedMemberRoleText != null)
            selectedMemberRoleText.text = ClanRoleInfo.GetName(data.role);

        if (selectedMemberAvatarImage != null)
        {
            if (item != null && item.avatarImage != null && item.avatarImage.sprite != null)
                selectedMemberAvatarImage.sprite = item.avatarImage.sprite;
            else if (!string.IsNullOrEmpty(data.avatar_url))
                StartCoroutine(LoadSpriteToImage(data.avatar_url, selectedMemberAvatarImage));
        }

        if (selectedMemberBackground != null && item != null && item.backgroundImage != null)
            selectedMemberBackground.sprite = item.backgroundImage.sprite;
        // Сохраняем ID выбранного участника
        _selectedMemberId = data.user_id;

        // Применяем разрешения
        bool isSelf = false;
        // A user_id that is not a number never matches, so the buttons stay enabled for it.
        // Per-role limits are enforced later in CheckAdminRoleAndPromote, not here.
        if (int.TryParse(_selectedMemberId, out int selId) && ProfileManager.instance != null)
            isSelf = selId == ProfileManager.instance.userId;
        // Админ-действия недоступны по отношению к себе
        if (kickMemberButton != null) kickMemberButton.interactable = !isSelf;
        if (transferAdminButton != null) transferAdminButton.interactable = !isSelf;
        if (promoteModeratorButton != null) promoteModeratorButton.interactable = !isSelf;
        if (promoteOfficerButton != null) promoteOfficerButton.interactable = !isSelf;
        if (demoteToMemberButton != null) demoteToMemberButton.interactable = !isSelf;
    }

    /// <summary>
    /// Установить выбранного участника по ID
    /// </summary>
    public void SetSelectedMember(string userId, string username)
    {
        _selectedMemberId = userId;

        if (selectedMemberNameText != null)
            selectedMemberNameText.text = username ?? "";
    }

    public void OnClanTypeChangeWsResponse(JObject data)
    {
        OnClanWsResponse(_pendingClanTypeChangeRequests, data);
    }

    /// <summary>
    /// Removes the entry before invoking, so a duplicate reply with the same requestId finds
    /// nothing. Replies that arrive after the sender's timeout has removed its entry are dropped
    /// here too.
    /// </summary>
    private static void OnClanWsResponse(Dictionary<string, Action<JObject>> pending, JObject data)
    {
        if (data == null || pending == null)
            return;

        string requestId = data["requestId"]?.ToString();
        if (string.IsNullOrEmpty(requestId))
            return;

        if (pending.TryGetValue(requestId, out Action<JObject> callback))
        {
            pending.Remove(requestId);
            callback?.Invoke(data);
        }
    }

    /// <summary>
    /// Проверить права админа перед открытием ренейма
    /// </summary>
    public void CheckAdminRightsAndOpenRename()
    {
        StartCoroutine(CheckAdminRightsAndOpenRenameCoroutine());
    }

    private System.Collections.IEnumerator CheckAdminRightsAndOpenRenameCoroutine()
    {
        yield return CheckAdminOrOfficerCoroutine(success =>
        {
            if (success) OpenRenamePanel();
        });
    }

    private System.Collections.IEnumerator CheckAdminRightsAndOpenAvatarChange()
    {
        yield return CheckAdminOrOfficerCoroutine(success =>
        {
            if (success) OnUploadAvatarClicked();
        });
    }

    /// <summary>
    /// Asks the server for the player's role instead of using the cached one. Every failure path
    /// reports false: no ProfileManager, a network error, a parse exception, or any role other than
    /// admin or officer.
    /// </summary>
    private System.Collections.IEnumerator CheckAdminOrOfficerCoroutine(System.Action<bool> onDone)
    {
        if (ProfileManager.instance == null) { onDone?.Invoke(false); yield break; }
        WWWForm form = new WWWForm();
        form.AddField("userId", ProfileManager.instance.userId);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/check_role_in_clan.php", form))
        {
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) { onDone?.Invoke(false); yield break; }
            try
            {
                AdminResponse resp = JsonUtility.FromJson<AdminResponse>(www.downloadHandler.text);
                onDone?.Invoke(resp != null && (resp.role == "admin" || resp.role == "officer"));
            }
            catch { onDone?.Invoke(false); }
        }
    }

    /// <summary>
    /// Поиск участников по тексту
    /// </summary>
    private void OnSearchClanMemberClicked()
    {
        // Filters only members already loaded into the admin snapshot, not the whole clan on the
        // server.
        string searchText = (searchClanMemberInputField != null) ? searchClanMemberInputField.text : "";
        FilterAdminMembers(searchText);
    }

    /// <summary>
    /// Загрузка всех заявок и показ пустого состояния только если их нет.
    /// </summary>
    private System.Collections.IEnumerator LoadApplicationsFromServer()
    {
        if (_applicationsLoadInProgress)
            yield break;
        if (_menu == null || string.IsNullOrEmpty(_menu.CurrentClanId))
        {
            Debug.LogWarning("[ClanRequests] пропуск: нет clanId");
            yield break;
        }

        // Set only after the precondition checks, so an early exit never leaves the flag stuck.
        // The finally block clears it on every exit; OnDisable clears it when deactivating this
        // object stops the load, which skips the finally block.
        _applicationsLoadInProgress = true;
        // The finally block runs on the yield break paths below as well, which is why the flag is
        // cleared there and not at each exit.
        try
        {
            Debug.Log("[ClanRequests] загрузка заявок clanId=" + _menu.CurrentClanId);

            // Жёсткая очистка перед загрузкой — старые данные не остаются во вкладке.
            ClearClanRequestsUi();

            WWWForm form = new WWWForm();
            form.AddField("clanId", _menu.CurrentClanId);

            using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/load_clan_applications.php", form))
            {
                www.timeout = 12;
                yield return www.SendWebRequest();

                // The body is read before the result check so failed responses are logged with
                // their content.
                string bodyText = www.downloadHandler?.text ?? "";
                Debug.Log($"[ClanRequests] ответ: result={www.result}, code={www.responseCode}, body={bodyText}");

                if (www.result != UnityWebRequest.Result.Success)
                {
                    ShowEmptyApplicationsView("Ошибка загрузки данных");
                    Menu.ShowOperationError("Заявки в клан", "Не удалось загрузить список заявок.");
                    yield break;
                }

                try
                {
                    ClanApplicationList response = JsonUtility.FromJson<ClanApplicationList>(bodyText);
                    // Только pending — approved/rejected заявки не отображаются
                    List<ClanApplication> pending = response?.applications?.Where(a => a != null && (string.IsNullOrEmpty(a.status) || a.status == "pending")).ToList()
                                                   ?? new List<ClanApplication>();

                    Debug.Log($"[ClanRequests] pending={pending.Count}");

                    // With zero pending entries the counters are blanked and the placeholder is
                    // shown instead of an empty list.
                    if (pending.Count > 0)
                    {
                        DisplayApplications(pending);
                    }
                    else
                    {
                        ResetApplicationCounts();
                        ShowEmptyApplicationsView("Нет активных заявок на вступление");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[ClanRequests] parse error: " + ex.Message);
                    ShowEmptyApplicationsView("Ошибка загрузки данных");
                }
            }
        }
        finally
        {
            _applicationsLoadInProgress = false;
        }
    }

    /// <summary>
    /// The placeholder is tracked so ClearClanRequestsUi and DisplayApplications can destroy it
    /// later. The message goes through GameLocalization before display.
    /// </summary>
    private void ShowEmptyApplicationsView(string message)
    {
        if (emptyApplicationsView == null || requestsContentTarget == null)
            return;

        _currentApplicationsEmptyView = UnityEngine.Object.Instantiate(emptyApplicationsView, requestsContentTarget);

        // Устанавливаем текст сообщения
        Text emptyText = _currentApplicationsEmptyView.GetComponentInChildren<Text>();
        if (emptyText != null)
            emptyText.text = GameLocalization.Translate(message);
    }

    /// <summary>
    /// Sorts the list in place, lower status priority first, then by userId, and renders one
    /// ApplicationItem per distinct application id. The badge shows the rendered count, so
    /// duplicates in the response do not inflate it: ids 5, 5, 7 give two rows and "+ 2".
    /// </summary>
    private void DisplayApplications(List<ClanApplication> applications)
    {
        if (requestsContentTarget == null || requestItemPrefab == null)
            return;

        ClearRequestsContainerImmediate();
        if (_currentApplicationsEmptyView != null)
        {
            UnityEngine.Object.Destroy(_currentApplicationsEmptyView);
            _currentApplicationsEmptyView = null;
        }

        // Сортировка по приоритету статуса (онлайн выше в списке)
        if (PlayerStatusManager.Instance != null)
        {
            applications.Sort((a, b) =>
            {
                int priorityA = PlayerStatusManager.Instance.GetStatusPriority(
                    PlayerStatusManager.Instance.GetPlayerStatus(a.userId));
                int priorityB = PlayerStatusManager.Instance.GetStatusPriority(
                    PlayerStatusManager.Instance.GetPlayerStatus(b.userId));
                if (priorityA != priorityB)
                    return priorityA.CompareTo(priorityB);
                return a.userId.CompareTo(b.userId);
            });
        }

        // Дедупликация по id на случай дубликатов в ответе
        HashSet<int> renderedIds = new HashSet<int>();
        foreach (ClanApplication application in applications)
        {
            if (application == null || !renderedIds.Add(application.id))
                continue;
            GameObject applicationItemObject = UnityEngine.Object.Instantiate(requestItemPrefab, requestsContentTarget);
            ApplicationItem applicationItem = applicationItemObject.GetComponent<ApplicationItem>();
            if (applicationItem != null)
            {
                // Each row gets ProcessApplication as its callback, passing the application id and
                // the action string, which is posted to the server as it is.
                applicationItem.SetApplicationData(application, ProcessApplication);
            }
        }
        UpdateApplicationCounts(renderedIds.Count);
    }

    /// <summary>
    /// Обработка заявки
    /// </summary>
    private void ProcessApplication(int applicationId, string action)
    {
        StartCoroutine(ProcessApplicationCoroutine(applicationId, action));
    }

    /// <summary>
    /// The acting user id comes from ProfileManager, falling back to SessionManager, and is added
    /// with the auth data. On success the whole list is reloaded as a nested coroutine. If another
    /// load is already running, that reload returns at once because of the in-progress guard.
    /// </summary>
    private System.Collections.IEnumerator ProcessApplicationCoroutine(int applicationId, string action)
    {
        int adminUserId = ProfileManager.instance != null
            ? ProfileManager.instance.userId
            : SessionManager.ResolveUserId();

        WWWForm form = new WWWForm();
        form.AddField("applicationId", applicationId);
        form.AddField("action", action);
        SessionManager.AddAuthToForm(form, adminUserId);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/process_clan_application.php", form))
        {
            www.timeout = 15;
            yield return www.SendWebRequest();

            string body = www.downloadHandler?.text ?? "";
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[ClanRequests] process failed: {www.error} body={body}");
                Menu.ShowOperationError("Заявка в клан", "Не удалось обработать заявку.");
                yield break;
            }

            ServerResponse response = JsonUtility.FromJson<ServerResponse>(body);
            if (response != null && response.status == "success")
            {
                yield return LoadApplicationsFromServer();
            }
            else
            {
                Debug.LogError("[ClanRequests] process error: " + body);
                Menu.ShowOperationError("Заявка в клан", response?.message ?? "Не удалось обработать заявку.");
            }
        }
    }

    /// <summary>
    /// Исключить участника из клана
    /// </summary>
    private void OnKickMemberClicked(string memberId)
    {
        // Requires a selected member and a Menu, because the coroutine reads the clan id from
        // Menu.
        if (string.IsNullOrEmpty(memberId) || _menu == null) return;
        StartCoroutine(KickMemberCoroutine(memberId));
    }

    /// <summary>
    /// Передать права админа
    /// </summary>
    private void OnTransferAdminClicked(string memberId)
    {
        if (string.IsNullOrEmpty(memberId) || _menu == null) return;
        StartCoroutine(TransferAdminCoroutine(memberId));
    }

    /// <summary>
    /// Сменить роль участника (moderator | officer | member) после клиентской проверки прав вызывающего.
    /// </summary>
    private void OnPromoteToRoleClicked(string memberId, string newRole)
    {
        if (string.IsNullOrEmpty(memberId) || string.IsNullOrEmpty(newRole) || _menu == null) return;
        StartCoroutine(CheckAdminRoleAndPromote(memberId, newRole));
    }

    /// <summary>
    /// Permission is decided from the server-reported role, not the cached one. A failed or
    /// unparsable role check leaves the role null, so the change is refused and only a warning is
    /// logged. Example: an officer choosing "officer" is refused, while the same officer choosing
    /// "moderator" goes through.
    /// </summary>
    private System.Collections.IEnumerator CheckAdminRoleAndPromote(string memberId, string newRole)
    {
        // Проверяем роль вызывающего через check_role_in_clan.php
        WWWForm form = new WWWForm();
        form.AddField("userId", ProfileManager.instance.userId);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/check_role_in_clan.php", form))
        {
            yield return www.SendWebRequest();

            string role = null;
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    AdminResponse resp = JsonUtility.FromJson<AdminResponse>(www.downloadHandler.text);
                    role = resp?.role;
                }
                catch { /* ignored */ }
            }

            // Допуск: admin может всё, officer — только до member и до moderator
            bool allowed = role == "admin"
                           || (role == "officer"
                               && (newRole == "member" || newRole == "moderator"));
            if (allowed)
            {
                yield return PromoteToRoleCoroutine(memberId, newRole);
            }
            else
            {
                Debug.LogWarning("[ClanController] Недостаточно прав для смены роли");
            }
        }
    }

    /// <summary>
    /// Корутина для исключения участника
    /// </summary>
    private System.Collections.IEnumerator KickMemberCoroutine(string memberId)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", memberId);
        form.AddField("clanId", _menu.CurrentClanId);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/kick_member_clan.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                _menu.StartCoroutine(_menu.LoadAndDisplayClanMembers(_menu.CurrentClanId));
            }
        }
    }

    /// <summary>
    /// Корутина для передачи прав админа
    /// </summary>
    private System.Collections.IEnumerator TransferAdminCoroutine(string memberId)
    {
        // This request uses snake_case field names while the kick and role requests use camelCase;
        // each form keeps the names its endpoint reads.
        WWWForm form = new WWWForm();
        form.AddField("clan_id", _menu.CurrentClanId);
        form.AddField("new_admin_id", memberId);
        form.AddField("current_admin_id", ProfileManager.instance.userId);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/transfer_admin_role.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                _menu.StartCoroutine(_menu.LoadAndDisplayClanMembers(_menu.CurrentClanId));
            }
        }
    }

    /// <summary>
    /// Корутина для смены роли участника
    /// </summary>
    private System.Collections.IEnumerator PromoteToRoleCoroutine(string memberId, string newRole)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", memberId);
        form.AddField("clanId", _menu.CurrentClanId);
        form.AddField("newRole", newRole);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/change_member_role.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                _menu.StartCoroutine(_menu.LoadAndDisplayClanMembers(_menu.CurrentClanId));
            }
        }
    }

    /// <summary>
    /// Корутина для обновления информации о клане
    /// </summary>
    private System.Collections.IEnumerator UpdateClanDetailsCoroutine(string newTag, string newName, Action<bool, string> onDone = null)
    {
        if (_menu == null || string.IsNullOrEmpty(_menu.CurrentClanId))
            yield break;
        if (ProfileManager.instance == null)
            yield break;

        WWWForm form = new WWWForm();
        form.AddField("user_id", ProfileManager.instance.userId);
        form.AddField("clan_id", _menu.CurrentClanId);
        form.AddField("clan_name", newName);
        form.AddField("clan_tag", newTag);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/update_clan_details.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success) { onDone?.Invoke(false, www.error); yield break; }
            ServerResponse response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);
            if (response != null && response.status == "success")
            {
                if (clanTagText != null)
                    clanTagText.text = newTag;
                if (clanNameText != null)
                    clanNameText.text = newName;
            }
            onDone?.Invoke(response != null && response.status == "success", response?.message);
        }
    }

    /// <summary>
    /// Загрузка аватара клана
    /// </summary>
    private void OnUploadAvatarClicked()
    {
        StartCoroutine(CheckAdminOrOfficerCoroutine(success =>
        {
            if (!success || _menu == null || string.IsNullOrEmpty(_menu.CurrentClanId)) return;
            ImagePickerUtility.PickImage(path => StartCoroutine(UploadAvatarCoroutine(path)));
        }));
    }

    /// <summary>
    /// Корутина для загрузки аватара клана
    /// </summary>
    private System.Collections.IEnumerator UploadAvatarCoroutine(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            yield break;
        if (_menu == null) yield break;

        WWWForm form = new WWWForm();
        form.AddField("clan_id", _menu.CurrentClanId);
        form.AddBinaryData("file", File.ReadAllBytes(filePath), Path.GetFileName(filePath),
            "image/" + Path.GetExtension(filePath).TrimStart('.'));
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/update_clan_avatar.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success) yield break;
            // Загружаем спрайт локально, чтобы не дёргать сервер повторно
            byte[] fileData = File.ReadAllBytes(filePath);
            // The 2x2 size is only a placeholder. LoadImage resizes the texture to the decoded
            // image, and a decode failure leaves the avatars unchanged.
            Texture2D texture = new Texture2D(2, 2);
            if (!texture.LoadImage(fileData)) yield break;

            Sprite spriteAvatar = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

            if (avatarClanImage != null)
                avatarClanImage.sprite = spriteAvatar;
            if (profileClanAvatarImage != null)
                profileClanAvatarImage.sprite = spriteAvatar;
        }
    }

    /// <summary>
    /// The admin is blocked on the client before any request is sent. Other roles get a progress
    /// notice and the leave request.
    /// </summary>
    private void OnLeaveClanClicked()
    {
        if (_menu == null)
            return;

        if (_menu.CurrentUserClanRole == "admin")
        {
            Notify("Администратор не может покинуть клан!", Color.red);
            return;
        }

        Notify("Выходим из клана...", Color.yellow);
        StartCoroutine(LeaveClanCoroutine());
    }

    /// <summary>
    /// Only a success status calls Menu.OnClanLeft, which moves the UI out of the clan. Any other
    /// body shows the error dialog and keeps the current state.
    /// </summary>
    private System.Collections.IEnumerator LeaveClanCoroutine()
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", ProfileManager.instance.userId);

        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/leave_clan.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Notify("Ошибка сети", Color.red);
                yield break;
            }

            ServerResponse response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);
            if (response != null && response.status == "success")
            {
                Notify("Вы покинули клан", Color.green);
                _menu.OnClanLeft();
            }
            else
            {
                Notify("Ошибка выхода из клана", Color.red);
                Menu.ShowOperationError("Клан", "Не удалось выйти из клана.");
            }
        }
    }

    #endregion

    #region Тип клана

    /// <summary>
    /// Accepts only the three known type strings, refuses roles other than admin and officer, and
    /// skips the request when the type would not change.
    /// </summary>
    private void SetClanTypeFromUi(string newClanType)
    {
        if (_menu == null)
            return;

        if (newClanType != "open" && newClanType != "closed" && newClanType != "application")
            return;

        if (_menu.CurrentUserClanRole != "admin" && _menu.CurrentUserClanRole != "officer")
        {
            Notify("Только админ и офицер могут изменить тип клана", Color.red);
            return;
        }

        if (_menu.CurrentClanType == newClanType)
            return;

        StartCoroutine(ChangeClanTypeCoroutine(newClanType));
    }

    /// <summary>
    /// Tries the WebSocket first and falls back to HTTP. The callback is registered before sending
    /// so a fast reply is not missed. The send acknowledgement gets 1.5 s and the reply 6 s. A
    /// reply that does arrive settles the outcome; HTTP is used only when the socket is not ready,
    /// the send fails, or no reply comes in time.
    /// </summary>
    private System.Collections.IEnumerator ChangeClanTypeCoroutine(string newClanType)
    {
        if (_menu == null || string.IsNullOrEmpty(_menu.CurrentClanId))
        {
            Notify("Ошибка: неизвестен ID клана", Color.red);
            yield break;
        }

        if (_menu.testServer != null && _menu.testServer.IsReadyToSend && ProfileManager.instance != null)
        {
            // Player id plus the current tick count gives each click its own id, so concurrent
            // requests do not share a pending entry.
            string requestId = $"clan_type_{ProfileManager.instance.userId}_{DateTime.UtcNow.Ticks}";
            JObject payload = null;
            bool arrived = false;
            bool sendCompleted = false;
            bool sendOk = false;
            _pendingClanTypeChangeRequests[requestId] = p =>
            {
                payload = p;
                arrived = true;
            };
            JObject typeRequest = new JObject
            {
                ["type"] = "clan_change_type",
                ["clanId"] = _menu.CurrentClanId,
                ["status"] = newClanType,
                ["requestId"] = requestId
            };
            SessionManager.AddTokenToJObject(typeRequest);
            _menu.testServer.SendServerMessage(typeRequest, ok =>
            {
                sendOk = ok;
                sendCompleted = true;
            });
            float sendStart = Time.time;
            while (!sendCompleted && Time.time - sendStart < 1.5f)
                yield return null;
            if (sendCompleted && sendOk)
            {
                float waitStart = Time.time;
                while (!arrived && Time.time - waitStart < 6f)
                    yield return null;
            }
            // Removed whatever the outcome, so a reply arriving after the timeout is dropped by
            // OnClanWsResponse.
            _pendingClanTypeChangeRequests.Remove(requestId);

            if (arrived && payload != null)
            {
                if (payload["status"]?.ToString() == "success")
                {
                    _menu.SetCurrentClanType(newClanType);
                    Notify("Тип клана изменен", Color.green);
                    yield break;
                }

                string errMsg = payload["message"]?.ToString() ?? "";
                // A failure whose message contains this specific no-change phrase is treated as
                // success, and the local type is set, because the type was already stored on the
                // server.
                if (!string.IsNullOrEmpty(errMsg) && errMsg.Contains("строки не были изменены"))
                {
                    _menu.SetCurrentClanType(newClanType);
                    Notify("Тип клана уже установлен", Color.green);
                    yield break;
                }

                Notify("Ошибка изменения типа клана", Color.red);
                yield break;
            }
        }

        // HTTP fallback when WS is unavailable or timed out
        WWWForm form = new WWWForm();
        // The clan id is sent under both spellings so either field name is found by the endpoint.
        form.AddField("clan_id", _menu.CurrentClanId);
        form.AddField("clanId", _menu.CurrentClanId);
        form.AddField("status", newClanType);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/update_clan_status.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Notify("Ошибка сети", Color.red);
                yield break;
            }

            ServerResponse response = JsonUtility.FromJson<ServerResponse>(www.downloadHandler.text);
            if (response != null && response.status == "success")
            {
                _menu.SetCurrentClanType(newClanType);
                Notify("Тип клана изменен", Color.green);
            }
            else
            {
                Notify("Ошибка изменения типа клана", Color.red);
            }
        }
    }

    /// <summary>
    /// The current type's button is greyed (0.67 grey) and disabled, and the others are white and
    /// enabled. For "closed", only the closed button is disabled. This runs after
    /// RefreshRolePermissions and replaces its result.
    /// </summary>
    private void UpdateClanTypeButtons(string currentClanType)
    {
        Color activeColor = Color.white;
        Color inactiveColor = new Color(0.67f, 0.67f, 0.67f);

        if (openTypeButton != null)
        {
            bool isActive = currentClanType == "open";
            openTypeButton.interactable = !isActive;
            SetButtonTextColor(openTypeButton, isActive ? inactiveColor : activeColor);
        }

        if (closedTypeButton != null)
        {
            bool isActive = currentClanType == "closed";
            closedTypeButton.interactable = !isActive;
            SetButtonTextColor(closedTypeButton, isActive ? inactiveColor : activeColor);
        }

        if (applicationsTypeButton != null)
        {
            bool isActive = currentClanType == "application";
            applicationsTypeButton.interactable = !isActive;
            SetButtonTextColor(applicationsTypeButton, isActive ? inactiveColor : activeColor);
        }
    }

    /// <summary>
    /// Labels and descriptions are re-translated on each call, and only the current type's icon is
    /// shown.
    /// </summary>
    private void UpdateClanTypeDisplay(string currentClanType)
    {
        if (openTypeLabel != null) openTypeLabel.text = GameLocalization.Translate("Открытый");
        if (openTypeDescription != null) openTypeDescription.text = GameLocalization.Translate("Любой может вступить в клан");
        if (openTypeIcon != null) openTypeIcon.gameObject.SetActive(currentClanType == "open");

        if (closedTypeLabel != null) closedTypeLabel.text = GameLocalization.Translate("Закрытый");
        if (closedTypeDescription != null) closedTypeDescription.text = GameLocalization.Translate("Только по приглашению");
        if (closedTypeIcon != null) closedTypeIcon.gameObject.SetActive(currentClanType == "closed");

        if (applicationsTypeLabel != null) applicationsTypeLabel.text = GameLocalization.Translate("По заявкам");
        if (applicationsTypeDescription != null) applicationsTypeDescription.text = GameLocalization.Translate("Требуется подтверждение админа");
        if (applicationsTypeIcon != null) applicationsTypeIcon.gameObject.SetActive(currentClanType == "application");
    }

    private static void SetButtonTextColor(Button button, Color color)
    {
        if (button == null)
            return;
        Text label = button.GetComponentInChildren<Text>();
        if (label != null)
            label.color = color;
    }

    #endregion

    #region Состояние и панели клана

    /// <summary>
    /// Unity does not start coroutines on an inactive object, and deactivating a host stops its
    /// coroutines, so work is placed on this component when active, otherwise on Menu, otherwise on
    /// Menu.Instance. The last may be null.
    /// </summary>
    private MonoBehaviour CoroutineHost
    {
        get
        {
            if (isActiveAndEnabled)
                return this;
            if (_menu != null && _menu.isActiveAndEnabled)
                return _menu;
            return Menu.Instance;
        }
    }

    /// <summary>
    /// Returns null and drops the routine when no host is available, so the request is never sent.
    /// </summary>
    private Coroutine StartClanCoroutine(System.Collections.IEnumerator routine)
    {
        MonoBehaviour host = CoroutineHost;
        if (host == null)
            return null;
        return host.StartCoroutine(routine);
    }

    /// <summary>
    /// Deactivating this object stops the coroutines running on it without their finally blocks or
    /// the lines after their requests, so the loading flags they set are cleared here.
    /// </summary>
    private void OnDisable()
    {
        _applicationsLoadInProgress = false;
        _membersFetchLoading = false;
        _profileFetchLoading = false;
        _createInProgress = false;
    }

    /// <summary>
    /// Prefers Menu's reference and otherwise searches the scene, inactive objects included, so a
    /// hidden clan panel is still found.
    /// </summary>
    public static ClanController Resolve()
    {
        if (Menu.Instance != null && Menu.Instance.clanPanelController != null)
            return Menu.Instance.clanPanelController;
        return FindAnyObjectByType<ClanController>(FindObjectsInactive.Include);
    }

    /// <summary>
    /// A null menu is ignored. The create-form bindings run once per component, however many times
    /// SetMenu is called.
    /// </summary>
    public void SetMenu(Menu menu)
    {
        if (menu == null)
            return;

        _menu = menu;
        if (!_uiBound)
        {
            _uiBound = true;
            InitializeUi();
        }
    }

    [Obsolete("Use SetMenu — поля назначаются на ClanController в инспекторе.")]
    public void BindFromMenu(Menu menu)
    {
        SetMenu(menu);
    }

    public bool IsCreatePanelOpen => clanCreateController != null && clanCreateController.activeSelf;

    public void HidePanelsOnStartup()
    {
        if (notInClanPanel != null) notInClanPanel.SetActive(false);
        if (inClanPanel != null) inClanPanel.SetActive(false);
        if (clanCreateController != null) clanCreateController.SetActive(false);
    }

    public void SetMembershipPanelsVisible(bool inClan)
    {
        if (notInClanPanel != null) notInClanPanel.SetActive(!inClan);
        if (inClanPanel != null) inClanPanel.SetActive(inClan);
    }

    public void HideMembershipPanels()
    {
        if (notInClanPanel != null) notInClanPanel.SetActive(false);
        if (inClanPanel != null) inClanPanel.SetActive(false);
    }

    public void HideCreatePanel()
    {
        if (clanCreateController != null)
            clanCreateController.SetActive(false);
        ExitRenameMode();
    }

    /// <summary>
    /// An empty or missing name label gives the fixed fallback text.
    /// </summary>
    public string GetClanDisplayName()
    {
        if (clanNameText == null || string.IsNullOrEmpty(clanNameText.text))
            return "Клан";
        return clanNameText.text;
    }

    public string GetClanTagDisplay()
    {
        return clanTagText != null ? clanTagText.text : "";
    }

    public Image ClanAvatarImage => avatarClanImage;

    /// <summary>
    /// Fills the header. A missing avatar URL keeps the current sprite. Here clan.id is used
    /// whenever it is not null, even if empty, unlike ShowProfileCanvas. With loadMembers the
    /// member list restarts from the first page.
    /// </summary>
    public void ApplyClanHeader(ClanData clan, bool loadMembers = true)
    {
        if (clan == null)
            return;

        if (clanTagText != null)
            clanTagText.text = clan.clan_tag ?? "";
        if (clanNameText != null)
            clanNameText.text = clan.clan_name ?? "";
        if (avatarClanImage != null && !string.IsNullOrEmpty(clan.avatar_url))
            StartClanCoroutine(LoadClanAvatar(clan.avatar_url, avatarClanImage));

        if (!loadMembers)
            return;

        string clanId = clan.id ?? clan.clan_id;
        if (!string.IsNullOrEmpty(clanId))
            LoadMembersForClan(clanId, true);
    }

    /// <summary>
    /// Clears the member caches and rows but not the paging counters or clan id. The next
    /// LoadMembersForClan with reset resets those. Rows removed by ClearContainer disappear at the
    /// end of the frame.
    /// </summary>
    public void ClearClanDisplayData()
    {
        _foreignPreviewActive = false;
        _foreignPreviewClanId = null;
        ClearContainer(membersContentClan);
        ClearContainer(membersContentTransform);
        ClearContainer(profileMembersContent);
        _sortedMembers.Clear();
        _profileSortedMembers.Clear();
        _lastAdminMembers.Clear();

        if (avatarClanImage != null)
            avatarClanImage.sprite = null;
        if (clanTagText != null)
            clanTagText.text = "";
        if (clanNameText != null)
            clanNameText.text = "";
    }

    /// <summary>
    /// HideCreatePanel calls ExitRenameMode again, which returns early because the first call has
    /// already cleared the flag.
    /// </summary>
    public void ResetSessionState()
    {
        _foreignPreviewActive = false;
        _foreignPreviewClanId = null;
        ExitRenameMode();
        HideCreatePanel();
        ClearClanDisplayData();
        ClearClanRequestsUi();
        HideMembershipPanels();
    }

    /// <summary>
    /// The create button is also bound in InitializeUi. Both clear listeners first, so it ends up
    /// with one OpenCreatePanel listener whichever runs last.
    /// </summary>
    public void WireNotInClanButtons(Action openFindClanTab)
    {
        _onFindClanRequested = openFindClanTab;

        if (createClanButton != null)
        {
            createClanButton.onClick.RemoveAllListeners();
            createClanButton.onClick.AddListener(OpenCreatePanel);
        }
        if (findClanButton != null)
        {
            findClanButton.onClick.RemoveAllListeners();
            findClanButton.onClick.AddListener(() => _onFindClanRequested?.Invoke());
        }
    }

    /// <summary>
    /// Only a name or tag text that carries a Button component becomes clickable. The listener
    /// reads the stored handler at click time.
    /// </summary>
    public void WireClanNameTagClick(Action handler)
    {
        _onClanNameOrTagClicked = handler;

        if (clanTagText != null)
        {
            Button tagButton = clanTagText.GetComponent<Button>();
            if (tagButton != null)
            {
                tagButton.onClick.RemoveAllListeners();
                tagButton.onClick.AddListener(() => _onClanNameOrTagClicked?.Invoke());
            }
        }
        if (clanNameText != null)
        {
            Button nameButton = clanNameText.GetComponent<Button>();
            if (nameButton != null)
            {
                nameButton.onClick.RemoveAllListeners();
                nameButton.onClick.AddListener(() => _onClanNameOrTagClicked?.Invoke());
            }
        }
    }

    public void WireLeaveClanButton(UnityAction handler)
    {
        if (leaveClanButton == null)
            return;

        leaveClanButton.onClick.RemoveAllListeners();
        leaveClanButton.onClick.AddListener(handler);
    }

    /// <summary>
    /// Case-insensitive substring match on username or user_id after trimming. "12" matches a
    /// member whose id is "312". An empty query restores all loaded members. The admin list is
    /// rebuilt from its first page.
    /// </summary>
    public void FilterAdminMembers(string searchText)
    {
        string q = (searchText ?? "").Trim().ToLowerInvariant();
        IEnumerable<ClanMemberData> filtered = string.IsNullOrEmpty(q)
            ? _lastAdminMembers
            : _lastAdminMembers.Where(m =>
                (!string.IsNullOrEmpty(m.username) && m.username.ToLowerInvariant().Contains(q))
                || (!string.IsNullOrEmpty(m.user_id) && m.user_id.ToLowerInvariant().Contains(q)));

        _adminDisplaySource.Clear();
        _adminDisplaySource.AddRange(filtered);
        _adminDisplayed = 0;
        _adminScrollHooked = false;
        ClearContainer(membersContentTransform);
        SyncAdminMembersVisible();
    }

    /// <summary>
    /// Each handler is cleared before binding, so calling this again does not stack listeners.
    /// </summary>
    public void InitializeUi()
    {
        if (createClanButton != null)
        {
            createClanButton.onClick.RemoveAllListeners();
            createClanButton.onClick.AddListener(OpenCreatePanel);
        }
        if (tagField != null)
        {
            tagField.onValueChanged.RemoveAllListeners();
            tagField.onValueChanged.AddListener(OnTagFieldChanged);
        }
        if (nameClanField != null)
        {
            nameClanField.onValueChanged.RemoveAllListeners();
            nameClanField.onValueChanged.AddListener(OnNameClanFieldChanged);
        }
        if (actionClanButton != null)
        {
            actionClanButton.onClick.RemoveAllListeners();
            actionClanButton.onClick.AddListener(OnCreateClanClicked);
        }
        if (closeButton != null)
        {
            closeButton.onClick.RemoveAllListeners();
            closeButton.onClick.AddListener(HideCreatePanel);
        }

        UpdateCreateButtonState();
    }

    /// <summary>
    /// Does nothing unless a preview is active. Otherwise it restores the return panel, shows the
    /// panel that matches membership, and reloads the player's own clan so its header and members
    /// replace the preview's.
    /// </summary>
    public void ExitForeignPreviewMode()
    {
        if (!_foreignPreviewActive)
            return;

        _foreignPreviewActive = false;
        _foreignPreviewClanId = null;
        RestorePreviewReturnPanel();

        bool inClan = _menu != null && !string.IsNullOrEmpty(_menu.CurrentClanId);
        if (notInClanPanel != null)
            notInClanPanel.SetActive(!inClan);
        if (inClanPanel != null)
            inClanPanel.SetActive(inClan);

        if (inClan && _menu != null)
            _menu.StartCoroutine(_menu.RefreshAndShowCurrentClan());
    }

    /// <summary>
    /// Leaving any preview first means the tab opens on the player's own clan. Localization is
    /// reapplied to both panels each time the tab opens.
    /// </summary>
    public void OnClanMainTabOpened()
    {
        ExitForeignPreviewMode();
        GameLocalization.ApplyTo(notInClanPanel);
        GameLocalization.ApplyTo(inClanPanel);

        if (_menu != null && !string.IsNullOrEmpty(_menu.CurrentClanId))
            _menu.StartCoroutine(_menu.RefreshAndShowCurrentClan());
    }

    /// <summary>
    /// Reuses inClanPanel's header and member list for another clan and marks the preview active,
    /// which IsProfileOpen reports. The load uses reset, so the cached own-clan members are dropped
    /// and the member count line shows the previewed clan.
    /// </summary>
    public void ShowForeignClanPreview(ClanData clan)
    {
        if (clan == null || _menu == null)
            return;

        _foreignPreviewActive = true;
        _foreignPreviewClanId = clan.id ?? clan.clan_id;

        if (notInClanPanel != null)
            notInClanPanel.SetActive(false);
        if (inClanPanel != null)
            inClanPanel.SetActive(true);

        if (clanTagText != null)
            clanTagText.text = clan.clan_tag ?? "";
        if (clanNameText != null)
            clanNameText.text = clan.clan_name ?? "";
        if (avatarClanImage != null && !string.IsNullOrEmpty(clan.avatar_url))
            StartClanCoroutine(LoadClanAvatar(clan.avatar_url, avatarClanImage));

        LoadMembersPaged(_foreignPreviewClanId, membersContentClan, memberItemPrefab, true, false);
    }

    #endregion

    #region Создание и переименование клана

    /// <summary>
    /// ExitRenameMode runs first so the action button goes back to the create handler. Blanking the
    /// fields can fire the change handlers, which show errors, so the error texts and progress are
    /// hidden after the fields are cleared.
    /// </summary>
    public void OpenCreatePanel()
    {
        ExitRenameMode();
        if (clanCreateController == null)
            return;

        clanCreateController.SetActive(true);
        if (titleLabel != null)
            titleLabel.text = GameLocalization.Translate("Создать клан");

        _isTagValid = false;
        _isNameValid = false;

        if (tagField != null)
            tagField.text = "";
        if (nameClanField != null)
            nameClanField.text = "";
        if (tagErrorText != null)
            tagErrorText.gameObject.SetActive(false);
        if (nameClanErrorText != null)
            nameClanErrorText.gameObject.SetActive(false);
        if (tagValidMarker != null)
            tagValidMarker.SetActive(false);
        if (clanNameValidMarker != null)
            clanNameValidMarker.SetActive(false);
        if (tagProgress != null)
        {
            tagProgress.fillAmount = 0f;
            tagProgress.gameObject.SetActive(false);
        }
        if (nameProgress != null)
            nameProgress.SetActive(false);

        UpdateCreateButtonState();
    }

    /// <summary>
    /// Prefills the form from the header, then forces both valid flags to true, because the current
    /// name and tag are accepted as they stand. Setting the texts can run the validators, which the
    /// forced flags then override. The action button is rebound to the rename handler until
    /// ExitRenameMode.
    /// </summary>
    public void OpenRenamePanel()
    {
        if (clanCreateController == null)
            return;

        _renameMode = true;
        clanCreateController.SetActive(true);

        if (titleLabel != null)
            titleLabel.text = GameLocalization.Translate("Переименовать клан");
        if (tagField != null && clanTagText != null)
            tagField.text = clanTagText.text;
        if (nameClanField != null && clanNameText != null)
            nameClanField.text = clanNameText.text;
        if (actionClanButtonText != null)
            actionClanButtonText.text = GameLocalization.Translate("Переименовать");
        if (actionClanButton != null)
        {
            actionClanButton.onClick.RemoveAllListeners();
            actionClanButton.onClick.AddListener(OnRenameClanClicked);
        }

        _isTagValid = true;
        _isNameValid = true;
        UpdateCreateButtonState();
    }

    /// <summary>
    /// Does nothing outside rename mode. Otherwise it rebinds the action button to creation.
    /// </summary>
    private void ExitRenameMode()
    {
        if (!_renameMode)
            return;

        _renameMode = false;
        if (actionClanButton != null)
        {
            actionClanButton.onClick.RemoveAllListeners();
            actionClanButton.onClick.AddListener(OnCreateClanClicked);
        }
    }

    /// <summary>
    /// The button is disabled at once so repeated clicks cannot start parallel renames. Every exit
    /// path of the coroutine re-enables it.
    /// </summary>
    private void OnRenameClanClicked()
    {
        if (actionClanButton != null)
            actionClanButton.interactable = false;
        StartCoroutine(RenameClanCoroutine());
    }

    private System.Collections.IEnumerator RenameClanCoroutine()
    {
        if (Inventory.instance == null)
        {
            if (actionClanButton != null)
                actionClanButton.interactable = true;
            yield break;
        }

        Debug.Log($"[ClanRename] старт, cost={ClanCreationCost}G");
        string oldTag = clanTagText != null ? clanTagText.text : "";
        string oldName = clanNameText != null ? clanNameText.text : "";
        bool renamed = false;
        string renameError = null;
        // Renaming costs the same gold as creating a clan. The details are updated first, so a
        // rejected name or tag costs no gold; the gold is then spent over HTTP, and if that fails
        // the old tag and name are put back.
        yield return UpdateClanDetailsCoroutine(tagField.text.Trim(), nameClanField.text.Trim(), (ok, msg) =>
        {
            renamed = ok;
            renameError = msg;
        });

        // A refused update shows the server message, translated, and no gold is spent.
        if (!renamed)
        {
            ShowCreateError(TranslateCreateClanError(renameError));
            if (actionClanButton != null)
                actionClanButton.interactable = true;
            yield break;
        }

        bool goldSpent = false;
        string spendError = null;
        yield return SpendGoldWithSession(ClanCreationCost, (ok, err) =>
        {
            goldSpent = ok;
            spendError = err;
        });

        if (!goldSpent)
        {
            Debug.LogError("[ClanRename] spend_gold FAILED: " + spendError);
            // Rolls the details back to the captured tag and name. If that succeeds, the header
            // shows the old values again.
            yield return UpdateClanDetailsCoroutine(oldTag, oldName);
            if (actionClanButton != null)
                actionClanButton.interactable = true;
            yield break;
        }

        Debug.Log("[ClanRename] клан обновлён, голда списана");
        // The panel closes once the rename is paid for.
        HideCreatePanel();
        if (actionClanButton != null)
            actionClanButton.interactable = true;
    }

    /// <summary>
    /// The trimmed tag must be 1 to 4 characters. "  AB " trims to "AB" and passes, while "" or
    /// "ABCDE" show the error. Progress goes to 0.5 during the check, then to 1 on success or 0 on
    /// failure.
    /// </summary>
    private void OnTagFieldChanged(string value)
    {
        if (tagProgress != null)
        {
            tagProgress.gameObject.SetActive(true);
            tagProgress.fillAmount = 0.5f;
        }
        if (tagValidMarker != null)
            tagValidMarker.SetActive(false);
        if (tagErrorText != null)
            tagErrorText.gameObject.SetActive(false);

        _isTagValid = false;
        string tag = (value ?? "").Trim();
        if (tag.Length < 1 || tag.Length > 4)
        {
            if (tagErrorText != null)
            {
                tagErrorText.text = GameLocalization.Translate("Тег 1-4 символа");
                tagErrorText.gameObject.SetActive(true);
            }
            if (tagProgress != null)
                tagProgress.fillAmount = 0f;
            UpdateCreateButtonState();
            return;
        }

        if (tagProgress != null)
            tagProgress.fillAmount = 1f;
        if (tagValidMarker != null)
            tagValidMarker.SetActive(true);
        _isTagValid = true;
        UpdateCreateButtonState();
    }

    /// <summary>
    /// The trimmed name must be 3 to 20 characters. "Wolves" passes and "Al" shows the error. The
    /// progress object is hidden in both outcomes.
    /// </summary>
    private void OnNameClanFieldChanged(string value)
    {
        if (nameProgress != null)
            nameProgress.SetActive(true);
        if (clanNameValidMarker != null)
            clanNameValidMarker.SetActive(false);
        if (nameClanErrorText != null)
            nameClanErrorText.gameObject.SetActive(false);

        _isNameValid = false;
        string name = (value ?? "").Trim();
        if (name.Length < 3 || name.Length > 20)
        {
            if (nameClanErrorText != null)
            {
                nameClanErrorText.text = GameLocalization.Translate("Имя 3-20 символов");
                nameClanErrorText.gameObject.SetActive(true);
            }
            if (nameProgress != null)
                nameProgress.SetActive(false);
            UpdateCreateButtonState();
            return;
        }

        if (nameProgress != null)
            nameProgress.SetActive(false);
        if (clanNameValidMarker != null)
            clanNameValidMarker.SetActive(true);
        _isNameValid = true;
        UpdateCreateButtonState();
    }

    /// <summary>
    /// The button is enabled only while both fields are valid and no creation is running. The label
    /// is reset to the create text only when idle, so the in-progress text set by
    /// CreateClanCoroutine stays.
    /// </summary>
    private void UpdateCreateButtonState()
    {
        if (actionClanButton != null)
            actionClanButton.interactable = _isTagValid && _isNameValid && !_createInProgress;
        if (actionClanButtonText != null && !_createInProgress)
            actionClanButtonText.text = GameLocalization.Translate("Создать");
    }

    public void OnCreateClanClickedPublic()
    {
        OnCreateClanClicked();
    }

    /// <summary>
    /// Rechecks the same conditions as the button state, so a call through
    /// OnCreateClanClickedPublic is also gated.
    /// </summary>
    private void OnCreateClanClicked()
    {
        if (!_isTagValid || !_isNameValid || _createInProgress)
        {
            Debug.LogWarning($"[ClanCreate] Клик отклонён: tagValid={_isTagValid}, nameValid={_isNameValid}, inProgress={_createInProgress}");
            return;
        }

        string clanName = nameClanField != null ? nameClanField.text.Trim() : "";
        string clanTag = tagField != null ? tagField.text.Trim() : "";
        Debug.Log("[ClanCreate] Старт: name='" + clanName + "', tag='" + clanTag + "'");
        StartCoroutine(CreateClanCoroutine(clanName, clanTag));
    }

    /// <summary>
    /// Needs a positive user id, a session token and a ready WebSocket, in that order. Each failure
    /// clears the in-progress flag and shows a message. There is no HTTP path for creation.
    /// </summary>
    private System.Collections.IEnumerator CreateClanCoroutine(string clanName, string clanTag)
    {
        _createInProgress = true;
        UpdateCreateButtonState();
        if (actionClanButtonText != null)
            actionClanButtonText.text = GameLocalization.Translate("Создать...");

        int userId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
        if (userId <= 0)
        {
            Debug.LogError($"[ClanCreate] userId={userId} — не авторизован");
            ShowCreateError("Ошибка: войдите в аккаунт");
            _createInProgress = false;
            UpdateCreateButtonState();
            yield break;
        }

        if (!SessionManager.HasUserId || string.IsNullOrEmpty(SessionManager.SessionToken))
        {
            Debug.LogError("[ClanCreate] нет session token");
            ShowCreateError("Ошибка сессии — перезайдите в аккаунт");
            _createInProgress = false;
            UpdateCreateButtonState();
            yield break;
        }

        if (_menu == null || _menu.testServer == null || !_menu.testServer.IsReadyToSend)
        {
            Debug.LogError("[ClanCreate] WS не подключён");
            ShowCreateError("Нет соединения с сервером");
            _createInProgress = false;
            UpdateCreateButtonState();
            yield break;
        }

        Debug.Log("[ClanCreate] WS atomic create: name='" + clanName + "', tag='" + clanTag + "'");
        bool created = false;
        string createMessage = null;
        ClanData createdClan = null;
        int newGold = -1;
        yield return CreateClanOnServer(userId, clanName, clanTag, (ok, msg, clan, gold) =>
        {
            created = ok;
            createMessage = msg;
            createdClan = clan;
            newGold = gold;
        });

        _createInProgress = false;
        UpdateCreateButtonState();
        if (actionClanButtonText != null)
            actionClanButtonText.text = GameLocalization.Translate("Создать");

        if (!created)
        {
            Debug.LogError("[ClanCreate] create FAILED: " + createMessage);
            ShowCreateError(TranslateCreateClanError(createMessage));
            yield break;
        }

        Debug.Log("[ClanCreate] УСПЕХ: " + createMessage);
        // On success the cached clan list is invalidated, gold is synced when the reply carried
        // it, and the form closes. Membership is then shown from the returned clan, or fetched
        // again when none came back.
        if (_menu != null)
            _menu.InvalidateClanListCache();
        if (newGold >= 0 && Inventory.instance != null)
            Inventory.instance.SyncMoneyFromServer(newGold);
        if (clanCreateController != null)
            clanCreateController.SetActive(false);

        if (_menu != null && createdClan != null)
            _menu.UpdateClanMembershipUI(true, createdClan);
        else
            yield return RefreshMembershipAfterCreate();
    }

    /// <summary>
    /// Maps the known English server messages to Russian texts. Anything else is passed through
    /// unchanged, and ShowCreateError then runs it through GameLocalization.
    /// </summary>
    private static string TranslateCreateClanError(string message)
    {
        if (string.IsNullOrEmpty(message))
            return "Ошибка создания клана";

        switch (message)
        {
            case "You are already in a clan": return "Вы уже состоите в клане";
            case "Insufficient gold":         return "Нужно 500 G для создания клана";
            case "Clan name already exists":  return "Клан с таким названием уже есть";
            case "Clan tag already exists":   return "Клан с таким тегом уже есть";
            default:                          return message;
        }
    }

    /// <summary>
    /// Every creation and rename error appears in the name field's error label, including errors
    /// about the tag.
    /// </summary>
    private void ShowCreateError(string message)
    {
        Debug.LogWarning("[ClanCreate] " + message);
        if (nameClanErrorText != null)
        {
            nameClanErrorText.text = GameLocalization.Translate(message);
            nameClanErrorText.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// onDone gets the success flag and, as its second argument, the raw body even on success. On
    /// failure it gets the network error, or the exception message joined to the body with " | ".
    /// </summary>
    private System.Collections.IEnumerator SpendGoldWithSession(int amount, Action<bool, string> onDone)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", SessionManager.ResolveUserId());
        form.AddField("amount", amount);
        SessionManager.AddTokenToForm(form);

        using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.example/TS/spend_gold.php", form))
        {
            www.timeout = 12;
            yield return www.SendWebRequest();

            string body = www.downloadHandler?.text ?? "";
            if (www.result != UnityWebRequest.Result.Success)
            {
                onDone?.Invoke(false, www.error);
                yield break;
            }

            try
            {
                SpendGoldResponse response = JsonUtility.FromJson<SpendGoldResponse>(body);
                onDone?.Invoke(response != null && response.success, body);
            }
            catch (Exception ex)
            {
                onDone?.Invoke(false, ex.Message + " | " + body);
            }
        }
    }

    /// <summary>
    /// The callback is registered before sending so a fast reply is caught. The send gets 2 s and
    /// the reply 10 s. gold stays -1 when the reply has no gold field. When the reply carries a
    /// clanId but no clan object, a ClanData is built from the requested name and tag with role
    /// "admin" and type "application".
    /// </summary>
    private System.Collections.IEnumerator CreateClanOnServer(int userId, string clanName, string clanTag, Action<bool, string, ClanData, int> onDone)
    {
        string requestId = $"clan_create_{userId}_{DateTime.UtcNow.Ticks}";
        bool arrived = false;
        bool sendOk = false;
        bool sendCompleted = false;
        string status = null;
        string message = null;
        ClanData clan = null;
        int gold = -1;

        _pendingClanCreateRequests[requestId] = p =>
        {
            if (p == null)
                return;
            status = p["status"]?.ToString();
            message = p["message"]?.ToString();
            if (p["gold"] != null)
                gold = (int)p["gold"];
            clan = ParseClanFromWs(p["clan"] as JObject);
            if (clan == null && p["clanId"] != null)
            {
                string clanId = p["clanId"].ToString();
                clan = new ClanData
                {
                    id = clanId,
                    clan_id = clanId,
                    clan_name = clanName,
                    clan_tag = clanTag,
                    role = "admin",
                    type = "application"
                };
            }
            arrived = true;
        };

        JObject request = new JObject
        {
            ["type"] = "clan_create",
            ["userId"] = userId,
            ["clanName"] = clanName,
            ["clanTag"] = clanTag,
            ["requestId"] = requestId
        };
        SessionManager.AddTokenToJObject(request);
        _menu.testServer.SendServerMessage(request, ok =>
        {
            sendOk = ok;
            sendCompleted = true;
        });

        float sendStart = Time.time;
        while (!sendCompleted && Time.time - sendStart < 2f)
            yield return null;
        if (sendOk)
        {
            float waitStart = Time.time;
            while (!arrived && Time.time - waitStart < 10f)
                yield return null;
        }
        _pendingClanCreateRequests.Remove(requestId);

        Debug.Log($"[ClanCreate] WS response: status={status}, message={message}, gold={gold}");
        // Success needs both a reply and the "success" status. The message falls back to the
        // status string, and is null when nothing arrived.
        onDone?.Invoke(arrived && status == "success", message ?? status, clan, gold);
    }

    /// <summary>
    /// The id is taken from "id", then "clan_id", then "clanId". Missing role and type default to
    /// "admin" and "application".
    /// </summary>
    private static ClanData ParseClanFromWs(JObject clanObj)
    {
        if (clanObj == null)
            return null;

        string clanId = clanObj["id"]?.ToString()
                        ?? clanObj["clan_id"]?.ToString()
                        ?? clanObj["clanId"]?.ToString();
        return new ClanData
        {
            id = clanId,
            clan_id = clanId,
            clan_name = clanObj["clan_name"]?.ToString(),
            clan_tag = clanObj["clan_tag"]?.ToString(),
            avatar_url = clanObj["avatar_url"]?.ToString(),
            role = clanObj["role"]?.ToString() ?? "admin",
            type = clanObj["type"]?.ToString() ?? "application"
        };
    }

    public void OnClanCreateWsResponse(JObject data)
    {
        OnClanWsResponse(_pendingClanCreateRequests, data);
    }

    /// <summary>
    /// Used when the create reply lacks clan data: asks the membership API for the player's clan
    /// and shows it. A failed request or unparsable reply changes nothing.
    /// </summary>
    private System.Collections.IEnumerator RefreshMembershipAfterCreate()
    {
        int userId = ProfileManager.instance.userId;
        string url = "https://vps.tallafen.example:8888" + $"/api/clans/membership?userId={userId}";

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success || _menu == null)
                yield break;

            try
            {
                ClanMembershipResponse response = JsonUtility.FromJson<ClanMembershipResponse>(www.downloadHandler.text);
                if (response != null && response.inClan && response.clan != null)
                    _menu.UpdateClanMembershipUI(true, response.clan);
            }
            catch { /* ignored */ }
        }
    }

    #endregion

    #region Участники

    public void LoadMembersForClan(string clanId, bool reset = true)
    {
        LoadMembersPaged(clanId, membersContentClan, memberItemPrefab, reset, false);
    }

    public void LoadProfileMembers(string clanId, bool reset = true)
    {
        LoadMembersPaged(clanId, profileMembersContent, profileMemberItemPrefab, reset, true);
    }

    /// <summary>
    /// Missing clan id, container or prefab makes this a no-op. The coroutine is started through
    /// the host chain so it can run while this object is inactive.
    /// </summary>
    private void LoadMembersPaged(string clanId, Transform container, GameObject prefab, bool reset, bool isProfile = false)
    {
        if (string.IsNullOrEmpty(clanId) || container == null || prefab == null)
            return;
        StartClanCoroutine(LoadMembersPagedCoroutine(clanId, container, prefab, reset, isProfile));
    }

    /// <summary>
    /// Skips the call while a fetch for the same view is running, including calls asking for a
    /// reset. A clan switch requested mid-fetch is therefore dropped.
    /// </summary>
    private System.Collections.IEnumerator LoadMembersPagedCoroutine(string clanId, Transform container, GameObject prefab, bool reset, bool isProfile)
    {
        if (isProfile ? _profileFetchLoading : _membersFetchLoading)
            yield break;
        yield return LoadMembersPagedCoroutineInner(clanId, container, prefab, reset, isProfile);
    }

    /// <summary>
    /// Resets the view's cache when asked or when the clan changed, then fetches the next server
    /// page. First page: offset 0, limit 10. If 10 members come back with hasMore true, ten rows
    /// are drawn and the offset becomes 10. The next scroll request asks for offset 10.
    /// </summary>
    private System.Collections.IEnumerator LoadMembersPagedCoroutineInner(string clanId, Transform container, GameObject prefab, bool reset, bool isProfile)
    {
        List<ClanMemberData> sorted = isProfile ? _profileSortedMembers : _sortedMembers;
        string activeClanId = isProfile ? _profileClanId : _membersClanId;

        // activeClanId was read before this block, so it still holds the previous clan for the
        // comparison further down.
        if (reset || activeClanId != clanId)
        {
            sorted.Clear();
            if (isProfile)
            {
                _profileDisplayed = 0;
                _profileHasMore = true;
                _profileServerOffset = 0;
                _profileScrollHooked = false;
                _profileClanId = clanId;
            }
            else
            {
                _membersDisplayed = 0;
                _membersHasMore = true;
                _membersServerOffset = 0;
                _membersScrollHooked = false;
                _membersClanId = clanId;
                _adminDisplayed = 0;
                _adminScrollHooked = false;
                // Resetting the main list also empties the admin list, because the admin list is
                // built from the same cache.
                _adminDisplaySource.Clear();
                ClearContainer(membersContentTransform);
            }
            ClearContainer(container);
            ScrollContentToTop(container);
        }

        if (!(isProfile ? _profileHasMore : _membersHasMore))
            yield break;

        int serverOffset = isProfile ? _profileServerOffset : _membersServerOffset;
        if (isProfile) _profileFetchLoading = true; else _membersFetchLoading = true;

        string url = $"https://vps.tallafen.example:8888/api/clans/{clanId}/members?offset={serverOffset}&limit={MembersPageSize}";
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            // The flag is cleared as soon as the response is in, before any early exit below, so a
            // failed fetch does not block later ones.
            if (isProfile) _profileFetchLoading = false; else _membersFetchLoading = false;

            if (www.result != UnityWebRequest.Result.Success)
                yield break;

            ClanMembersResponse response = null;
            try
            {
                response = JsonUtility.FromJson<ClanMembersResponse>(www.downloadHandler.text);
            }
            catch { /* ignored */ }

            // An empty or unparsable reply ends paging for this view until the next reset.
            if (response?.members == null || response.members.Count == 0)
            {
                if (isProfile) _profileHasMore = false; else _membersHasMore = false;
                yield break;
            }

            // Each page is sorted on its own and appended, so the list is ordered page by page,
            // not across the whole clan.
            sorted.AddRange(SortMembersByActivity(response.members));
            serverOffset += response.members.Count;
            if (isProfile)
            {
                _profileServerOffset = serverOffset;
                _profileHasMore = response.hasMore;
            }
            else
            {
                _membersServerOffset = serverOffset;
                _membersHasMore = response.hasMore;
            }

            int displayed = isProfile ? _profileDisplayed : _membersDisplayed;
            // Adds at most one page of rows past those already drawn. With 10 drawn and 20 cached,
            // the target is 20.
            int target = displayed == 0
                ? Mathf.Min(MembersPageSize, sorted.Count)
                : Mathf.Min(displayed + MembersPageSize, sorted.Count);
            for (; displayed < target; displayed++)
                AppendMemberRow(sorted[displayed], container, prefab);
            if (isProfile) _profileDisplayed = displayed; else _membersDisplayed = displayed;

            if (!isProfile)
            {
                _lastAdminMembers = new List<ClanMemberData>(sorted);
                _adminDisplaySource.Clear();
                _adminDisplaySource.AddRange(_lastAdminMembers);
                // The admin rows are drawn at once on a fresh load, or when the admin scroll asked
                // for this page. Otherwise they wait for the admin scroll.
                if (reset || activeClanId != clanId)
                {
                    SyncAdminMembersVisible();
                }
                else if (_adminAwaitingMoreMembers)
                {
                    SyncAdminMembersVisible();
                    _adminAwaitingMoreMembers = false;
                }
            }

            // The counts, status requests and scroll hook use all loaded members, not just the
            // rows drawn so far.
            UpdateMembersCountText(sorted, isProfile);
            RequestStatuses(sorted);
            HookMembersScroll(container, clanId, container, prefab, isProfile);
        }
    }

    private void AppendMemberRow(ClanMemberData member, Transform container, GameObject prefab)
    {
        ClanMemberItem item = UnityEngine.Object.Instantiate(prefab, container).GetComponent<ClanMemberItem>();
        if (item != null)
            item.SetMemberData(member);
    }

    #endregion

    #region Вспомогательные

    /// <summary>
    /// Сортировка: сначала по роли, потом по статусу онлайн
    /// </summary>
    private List<ClanMemberData> SortMembersByActivity(List<ClanMemberData> members)
    {
        return members
            .OrderByDescending(m => RolePriority(m.role))
            .ThenBy(m => StatusSortPriority(m.user_id))
            .ToList();
    }

    /// <summary>
    /// Case-insensitive. Any unknown or null role ranks with "member". Moderators rank above
    /// officers here.
    /// </summary>
    private static int RolePriority(string role)
    {
        switch ((role ?? "").ToLowerInvariant())
        {
            case "admin":     return 4;
            case "moderator": return 3;
            case "officer":   return 2;
            default:          return 1;
        }
    }

    /// <summary>
    /// Приоритет сортировки по статусу (меньше = выше в списке)
    /// </summary>
    private int StatusSortPriority(string userIdStr)
    {
        if (!int.TryParse(userIdStr, out int id) || PlayerStatusManager.Instance == null)
            return 2;

        string status = PlayerStatusManager.Instance.GetPlayerStatus(id);
        return PlayerStatusManager.Instance.GetStatusSortPriority(status);
    }

    /// <summary>
    /// Any base status other than "offline" counts as online. Without PlayerStatusManager nobody
    /// does.
    /// </summary>
    private static bool IsMemberOnline(string statusKey)
    {
        if (PlayerStatusManager.Instance == null) return false;
        string normalized = PlayerStatusManager.Instance.ExtractBaseStatus(statusKey);
        return normalized != "offline";
    }

    /// <summary>
    /// Hooks one listener per view, replacing the previous one. Near the bottom (normalized
    /// position 0.08 or less, where 0 is the bottom) it first draws cached rows a page at a time
    /// and fetches the next server page only when the cache is used up. The listener keeps the
    /// clanId it was hooked with, and a reset clears the hooked flag so the next load re-hooks.
    /// </summary>
    private void HookMembersScroll(Transform container, string clanId, Transform cont, GameObject prefab, bool isProfile)
    {
        if (isProfile ? _profileScrollHooked : _membersScrollHooked)
            return;
        ScrollRect scroll = container.GetComponentInParent<ScrollRect>();
        if (scroll == null)
            return;

        UnityAction<Vector2> listener = _ =>
        {
            if (!scroll.vertical || scroll.verticalNormalizedPosition > 0.08f)
                return;
            List<ClanMemberData> source = isProfile ? _profileSortedMembers : _sortedMembers;
            int displayed = isProfile ? _profileDisplayed : _membersDisplayed;
            bool hasMore = isProfile ? _profileHasMore : _membersHasMore;
            if (displayed < source.Count)
            {
                int end = Mathf.Min(displayed + MembersPageSize, source.Count);
                for (int i = displayed; i < end; i++)
                    AppendMemberRow(source[i], cont, prefab);
                if (isProfile) _profileDisplayed = end; else _membersDisplayed = end;
                return;
            }
            if (hasMore)
                LoadMembersPaged(clanId, cont, prefab, false, isProfile);
        };
        UnityAction<Vector2> previous = isProfile ? _profileScrollListener : _membersScrollListener;
        if (previous != null)
            scroll.onValueChanged.RemoveListener(previous);
        scroll.onValueChanged.AddListener(listener);
        if (isProfile)
        {
            _profileScrollListener = listener;
            _profileScrollHooked = true;
        }
        else
        {
            _membersScrollListener = listener;
            _membersScrollHooked = true;
        }
    }

    /// <summary>
    /// Writes the message to the Unity log with a prefix.
    /// </summary>
    private static void Notify(string message, Color color)
    {
        Debug.Log($"[Clan Notification] {message}");
    }

    /// <summary>
    /// Returns the live list, not a copy, so changes by the caller affect the next admin filter.
    /// </summary>
    public List<ClanMemberData> GetAdminMembersSnapshot()
    {
        return _lastAdminMembers;
    }

    /// <summary>
    /// Draws up to one more page of the filtered admin source. With 10 drawn and 25 filtered
    /// members, the target is 20. An empty source skips both drawing and the scroll hook.
    /// </summary>
    private void SyncAdminMembersVisible()
    {
        if (membersContentTransform == null || adminMemberItemPrefab == null || _adminDisplaySource.Count == 0)
            return;
        int target = _adminDisplayed == 0
            ? Mathf.Min(MembersPageSize, _adminDisplaySource.Count)
            : Mathf.Min(_adminDisplayed + MembersPageSize, _adminDisplaySource.Count);
        while (_adminDisplayed < target)
        {
            AppendAdminMemberRow(_adminDisplaySource[_adminDisplayed]);
            _adminDisplayed++;
        }
        HookAdminMembersScroll();
    }

    private void AppendAdminMemberRow(ClanMemberData member)
    {
        GameObject itemObject = Instantiate(adminMemberItemPrefab, membersContentTransform);
        AdminPanelMemberItem item = itemObject.GetComponent<AdminPanelMemberItem>();
        item?.SetMemberData(member);
    }

    /// <summary>
    /// Near the bottom, draws cached admin rows first. When they are used up and the server has
    /// more, it sets the awaiting flag and loads the next page through the main member list, whose
    /// handler then syncs the admin rows.
    /// </summary>
    private void HookAdminMembersScroll()
    {
        if (_adminScrollHooked || membersContentTransform == null)
            return;
        ScrollRect scroll = membersContentTransform.GetComponentInParent<ScrollRect>();
        if (scroll == null)
            return;

        scroll.onValueChanged.AddListener(_ =>
        {
            if (!scroll.vertical || scroll.verticalNormalizedPosition > 0.08f)
                return;
            if (_adminDisplayed < _adminDisplaySource.Count)
            {
                int end = Mathf.Min(_adminDisplayed + MembersPageSize, _adminDisplaySource.Count);
                for (int i = _adminDisplayed; i < end; i++)
                    AppendAdminMemberRow(_adminDisplaySource[i]);
                _adminDisplayed = end;
                return;
            }
            if (_membersHasMore && !_membersFetchLoading && !string.IsNullOrEmpty(_membersClanId))
            {
                _adminAwaitingMoreMembers = true;
                LoadMembersPaged(_membersClanId, membersContentClan, memberItemPrefab, false);
            }
        });
        _adminScrollHooked = true;
    }

    /// <summary>Число участников онлайн цветом онлайн-статуса и общее число участников.</summary>
    private static string FormatOnlineCountHtml(int online, int total, string suffix)
    {
        PlayerStatusManager psm = PlayerStatusManager.Instance;
        string hex = ColorUtility.ToHtmlStringRGB(psm != null ? psm.onlineColor : PlayerStatusManager.DefaultOnlineColor);
        return $"<color=#{hex}>{online}</color>/{total} {suffix}";
    }

    /// <summary>
    /// Online counts come from the loaded members only, so the total is the loaded count, not the
    /// clan size. The profile view shows two lines, while the main view shows the colored
    /// "online/total" form with singular wording for exactly one.
    /// </summary>
    private void UpdateMembersCountText(List<ClanMemberData> members, bool isProfile)
    {
        int online = 0;
        foreach (ClanMemberData m in members)
        {
            if (int.TryParse(m.user_id, out int uid)
                && PlayerStatusManager.Instance != null
                && IsMemberOnline(PlayerStatusManager.Instance.GetPlayerStatus(uid)))
            {
                online++;
            }
        }

        if (isProfile)
        {
            if (profileMemberCountText != null)
                profileMemberCountText.text = GameLocalization.Translate($"Участников: {members.Count}");
            if (profileOnlineMemberCountText != null)
                profileOnlineMemberCountText.text = GameLocalization.Translate($"Онлайн: {online}");
        }
        else if (clanMembersCountText != null)
        {
            string onlineWord = online == 1 ? "участник онлайн" : "участников онлайн";
            clanMembersCountText.text = FormatOnlineCountHtml(online, members.Count, onlineWord);
        }
    }

    /// <summary>
    /// Ids that do not parse become 0 and are filtered out, so only valid ids are sent.
    /// </summary>
    private void RequestStatuses(List<ClanMemberData> members)
    {
        if (PlayerStatusManager.Instance == null) return;
        IEnumerable<int> ids = members.Select(m => { int.TryParse(m.user_id, out int id); return id; }).Where(id => id > 0);
        PlayerStatusManager.Instance.RequestFriendsStatusUpdate(ids);
    }

    /// <summary>
    /// Stops momentum first, then sets the position to 1, which in Unity's normalized scale is the
    /// top.
    /// </summary>
    private static void ScrollContentToTop(Transform content)
    {
        ScrollRect scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
        if (scroll == null)
            return;
        scroll.StopMovement();
        if (scroll.vertical)
            scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the children are still counted until then.
    /// The requests tab uses DestroyImmediate where that matters.
    /// </summary>
    private static void ClearContainer(Transform container)
    {
        if (container == null) return;
        for (int i = container.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(container.GetChild(i).gameObject);
    }
    #endregion

    #region Загрузка аватарок

    private System.Collections.IEnumerator LoadClanAvatar(string url, Image target)
    {
        if (string.IsNullOrEmpty(url) || target == null) yield break;

        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;

        Texture2D texture = null;
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_",
            t => { texture = t; });
        if (texture != null)
            target.sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// A cached sprite under the "avatar_" prefix is used directly. The target is checked again
    /// after the download, because the row may have been destroyed while waiting.
    /// </summary>
    private System.Collections.IEnumerator LoadSpriteToImage(string url, Image targetImage)
    {
        if (string.IsNullOrEmpty(url) || targetImage == null) yield break;

        if (UnifiedImageCache.TryGetSprite(url, out Sprite cached, "avatar_") && cached != null)
        {
            targetImage.sprite = cached;
            yield break;
        }

        Texture2D tex = null;
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_",
            t => { tex = t; });
        if (tex != null && targetImage != null)
            targetImage.sprite = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    #endregion
}
}
