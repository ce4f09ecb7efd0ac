/*
 * Runs the game's modal overlays over one shared blur backdrop: a generic error panel built from
 * Args descriptions, an update or confirmation panel whose buttons are cloned from hidden
 * templates, a promo-code waiting view, reconnect and no-connection panels, and a media-author
 * card filled from a web request. Awake registers the instance and looks up any unassigned panel
 * references by child name, and the Show and Init methods repeat those lookups before use. Most
 * Show methods hide the panels they conflict with before activating their own. Hiding paths other
 * than CloseError keep the blur on while the error panel is still active. Callers pass Actions
 * that run when the spawned or slotted buttons are clicked.
 */
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Services;
using TallaFen.TS.UI;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Awake overwrites Instance with whichever copy wakes last, and OnDestroy clears the static
    /// and service references only when they still point at this copy.
    /// </summary>
    public class NoticeManager : MonoBehaviour
    {
        /// <summary>
        /// Target of JsonUtility.FromJson in LoadMediaAuthor; fields are matched to JSON keys by
        /// their exact names, so renaming a field breaks parsing of that key.
        /// </summary>
        [Serializable]
        private class MediaAuthorResponse
        {
            public bool success;
            public string name;
            public string platform;
            public string url;
            public string avatar_url;
            public string description;
            public string latest_title;
            public string latest_url;
            public string preview_url;
            public bool is_live;
            /// <summary>
            /// LoadMediaAuthor treats any value below zero as unknown and shows a no-data text
            /// instead of a count.
            /// </summary>
            public int subscribers = -1;
        }

        /// <summary>
        /// Resolve returns this only while the component is active and enabled; otherwise it falls
        /// back to the copy held by ServiceManager.
        /// </summary>
        public static NoticeManager Instance;
        /// <summary>
        /// Shared backdrop behind every panel, switched only through OpenBlurContent.
        /// </summary>
        public GameObject blur_content;

        /// <summary>
        /// When this is null, EnsureUpdatePanelRefs does nothing, ShowUpdatePanel runs onAccept at
        /// once instead of showing anything, and ShowPromoWaiting returns after hiding the other
        /// panels.
        /// </summary>
        public GameObject update_content;

        public GameObject no_connect_content;

        /// <summary>
        /// EnsureReconnectPanelRefs searches this panel's children for the header and body texts
        /// when they are unassigned.
        /// </summary>
        public GameObject re_connect_content;
        /// <summary>
        /// ShowNoConnect replaces the code-added listeners of both buttons on every call, so only
        /// the latest callbacks fire.
        /// </summary>
        public Button noConnectRetryButton;
        public Button noConnectExitButton;
        public TMP_Text reconnectHeaderText;
        public TMP_Text reconnectBodyText;

        /// <summary>
        /// Found by name tokens inside update_content when not set in the inspector.
        /// </summary>
        public TMP_Text updateHeaderText;
        public TMP_Text updateMainText;

        /// <summary>
        /// ClearSpawnedNoticeButtons destroys every child of this transform, whatever it is.
        /// </summary>
        [Tooltip("Контейнер, куда клонируются кнопки (в сцене: upd_dialog/down)")]
        public Transform noticeButtonsContainer;

        /// <summary>
        /// SpawnNoticeButtons clones this once for each call with non-empty accept text;
        /// HideNoticeButtonTemplates keeps the template itself inactive.
        /// </summary>
        [Tooltip("Шаблон NoticeAcceptButton (button_agree) — скрыт, используется только для Instantiate")]
        public Button noticeAcceptButton;

        [Tooltip("Шаблон NoticeCancelButton (button_deny) — скрыт, используется только для Instantiate")]
        public Button noticeCancelButton;

        /// <summary>
        /// When assigned, ShowMediaAuthor fills this card; when null, author data is shown as text
        /// in the update panel instead.
        /// </summary>
        public GameObject mediaAuthorPanel;
        /// <summary>
        /// Wired to HideUpdatePanel in Awake, which also hides this card together with the update
        /// panel.
        /// </summary>
        public Button mediaAuthorCloseButton;
        /// <summary>
        /// Opens the latest-video URL, or the channel URL when none was received; kept
        /// non-interactable until a response arrives.
        /// </summary>
        public Button mediaAuthorOpenButton;
        public Button mediaAuthorUrlButton;
        /// <summary>
        /// Both textures are cleared when the card opens and filled only after their downloads
        /// succeed.
        /// </summary>
        public RawImage mediaAuthorAvatar;
        public RawImage mediaAuthorPreviewImage;
        public Text mediaAuthorNameText;
        public Text mediaAuthorLatestTitleText;
        public Text mediaAuthorDescriptionText;
        public Text mediaAuthorLiveStatusText;
        public Text mediaAuthorSubscribersText;
        public Text mediaAuthorPlatformText;
        public Text mediaAuthorUrlText;

        /// <summary>
        /// error_btns is indexed by a button's position in Args.buttons; each body-slot array is
        /// indexed by body type, 0 Img, 1 ImgPanaram, 2 BodyTxt, 3 AddTxt, 4 CodeTxt.
        /// </summary>
        public TMP_Text error_title_txt;
        public GameObject error_content;
        public GameObject[] error_btns;
        public GameObject[] error_ver_bodys;
        public GameObject[] error_hor_bodys;

        /// <summary>
        /// Set from the channelUrl argument in ShowMediaAuthorPanel and read by both URL buttons.
        /// </summary>
        private string _mediaChannelUrl = "";
        /// <summary>
        /// Reset to empty each time the card opens and set from the response's latest_url after a
        /// successful load.
        /// </summary>
        private string _mediaLatestUrl = "";

        /// <summary>
        /// Fills and shows the error panel: resolves missing references, hides every button and
        /// body slot, activates one button slot per Args button in order, then writes each body
        /// into the slot fixed by its type. For example FastSuccess passes one Agree button and
        /// Vertical BodyTxt and AddTxt bodies, which activate error_btns[0], error_ver_bodys[2] and
        /// error_ver_bodys[3].
        /// </summary>
        public void ErrorInit(string title, Args args)
        {
            EnsureErrorPanelRefs();

            // Without a content root, title text or at least one button slot, the panel cannot be
            // built, so the message only goes to the log.
            if (error_content == null || error_title_txt == null || error_btns == null || error_btns.Length == 0)
            {
                Debug.LogWarning($"[NoticeManager] Error panel not configured. {title}: {args.bodys?[0].body}");
                return;
            }

            // Passes true exactly when a blur object is assigned; OpenBlurContent ignores the call
            // otherwise.
            OpenBlurContent(blur_content != null);
            GameLocalization.SetLocalizedText(error_title_txt, title ?? "");
            error_content.SetActive(true);
            // Everything is switched off first so buttons and bodies left from a previous notice
            // do not stay visible beside the new ones.
            foreach (var btn in error_btns)
            {
                if (btn != null)
                    btn.SetActive(false);
            }

            if (error_hor_bodys != null)
            {
                foreach (var body in error_hor_bodys)
                {
                    if (body != null)
                        body.SetActive(false);
                }
            }

            if (error_ver_bodys != null)
            {
                foreach (var body in error_ver_bodys)
                {
                    if (body != null)
                        body.SetActive(false);
                }
            }

            // Button i goes into slot i; a list longer than error_btns makes SetErrorButton log a
            // warning for each extra entry.
            if (args.buttons != null)
            {
                for (int i = 0; i < args.buttons.Count; i++)
                    SetErrorButton(i, args.buttons[i]);
            }

            // Vertical selects the ver slots; Horizontal, the only other value, selects the hor
            // slots.
            var bodySlots = args.body_type == Args.BodyType.Vertical ? error_ver_bodys : error_hor_bodys;
            if (bodySlots == null || args.bodys == null)
                return;

            // A type whose slot is missing or null is skipped without a warning; two bodies of the
            // same type write the same slot, so the later one wins.
            foreach (var body in args.bodys)
            {
                switch (body.type)
                {
                    case Args.ArgsBody.ArgsBody_Type.Img:
                        if (bodySlots.Length > 0 && bodySlots[0] != null)
                        {
                            // Image bodies must carry a Sprite, and the slot must have an Image
                            // component, for the cast and assignment to succeed.
                            bodySlots[0].GetComponent<Image>().sprite = (Sprite)body.body;
                            bodySlots[0].SetActive(true);
                        }
                        break;
                    case Args.ArgsBody.ArgsBody_Type.ImgPanaram:
                        if (bodySlots.Length > 1 && bodySlots[1] != null)
                        {
                            bodySlots[1].GetComponent<Image>().sprite = (Sprite)body.body;
                            bodySlots[1].SetActive(true);
                        }
                        break;
                    case Args.ArgsBody.ArgsBody_Type.BodyTxt:
                        if (bodySlots.Length > 2 && bodySlots[2] != null)
                        {
                            // Text bodies are converted with ToString, so body must be non-null,
                            // and the slot needs a TMP_Text component.
                            GameLocalization.SetLocalizedText(bodySlots[2].GetComponent<TMP_Text>(), body.body.ToString());
                            bodySlots[2].SetActive(true);
                        }
                        break;
                    case Args.ArgsBody.ArgsBody_Type.AddTxt:
                        if (bodySlots.Length > 3 && bodySlots[3] != null)
                        {
                            GameLocalization.SetLocalizedText(bodySlots[3].GetComponent<TMP_Text>(), body.body.ToString());
                            bodySlots[3].SetActive(true);
                        }
                        break;
                    case Args.ArgsBody.ArgsBody_Type.CodeTxt:
                        if (bodySlots.Length > 4 && bodySlots[4] != null)
                        {
                            GameLocalization.SetLocalizedText(bodySlots[4].GetComponent<TMP_Text>(), body.body.ToString());
                            bodySlots[4].SetActive(true);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Instance is set before the lookups, and the templates are hidden after them so templates
        /// found by name are hidden too.
        /// </summary>
        void Awake()
        {
            Instance = this;
            EnsureUpdatePanelRefs();
            EnsureReconnectPanelRefs();
            EnsureErrorPanelRefs();
            HideNoticeButtonTemplates();

            if (mediaAuthorCloseButton != null)
            {
                // Removing before adding keeps a single close listener even if Awake's wiring runs
                // against a button that already has it.
                mediaAuthorCloseButton.onClick.RemoveListener(HideUpdatePanel);
                mediaAuthorCloseButton.onClick.AddListener(HideUpdatePanel);
            }

            if (mediaAuthorOpenButton != null)
            {
                mediaAuthorOpenButton.onClick.AddListener(OpenMediaLatestUrl);
            }

            if (mediaAuthorUrlButton != null)
            {
                mediaAuthorUrlButton.onClick.AddListener(OpenMediaChannelUrl);
            }
        }

        /// <summary>
        /// Fills only references that are still empty: the panel root from a direct child named
        /// error_content, the title from the first TMP_Text under it, inactive ones included, the
        /// buttons from every Button below it in hierarchy order, and the body slots by name token.
        /// Runs in Awake and again at the start of each ErrorInit.
        /// </summary>
        private void EnsureErrorPanelRefs()
        {
            if (error_content == null)
            {
                var found = transform.Find("error_content");
                if (found != null)
                    error_content = found.gameObject;
            }

            if (error_title_txt == null && error_content != null)
                error_title_txt = error_content.GetComponentInChildren<TMP_Text>(true);

            if (error_btns == null || error_btns.Length == 0)
            {
                if (error_content != null)
                {
                    List<GameObject> buttons = new List<GameObject>();
                    foreach (var btn in error_content.GetComponentsInChildren<Button>(true))
                    {
                        // A Button on the panel root itself is left out, so only child buttons
                        // become slots.
                        if (btn != null && btn.gameObject != error_content)
                            buttons.Add(btn.gameObject);
                    }
                    if (buttons.Count > 0)
                        error_btns = buttons.ToArray();
                }
            }

            if (error_ver_bodys == null || error_ver_bodys.Length == 0)
                error_ver_bodys = FindErrorBodySlots("ver");

            if (error_hor_bodys == null || error_hor_bodys.Length == 0)
                error_hor_bodys = FindErrorBodySlots("hor");
        }

        /// <summary>
        /// Collects, in hierarchy order, the panel root and every descendant whose name contains
        /// the token, ignoring case; that order decides which object lands on which slot index in
        /// ErrorInit. The match is a plain substring, so a child named cover also matches ver.
        /// </summary>
        private GameObject[] FindErrorBodySlots(string token)
        {
            if (error_content == null)
                return System.Array.Empty<GameObject>();

            List<GameObject> slots = new List<GameObject>();
            foreach (var tr in error_content.GetComponentsInChildren<Transform>(true))
            {
                if (tr == null) continue;
                if (tr.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    slots.Add(tr.gameObject);
            }

            return slots.Count > 0 ? slots.ToArray() : System.Array.Empty<GameObject>();
        }

        /// <summary>
        /// Returns null when neither copy is active and enabled, so callers must check the result
        /// before use.
        /// </summary>
        public static NoticeManager Resolve()
        {
            if (Instance != null && Instance.isActiveAndEnabled)
                return Instance;

            // The ServiceManager copy is used only if it is also active and enabled.
            if (ServiceManager.get != null && ServiceManager.get.NoticeManager != null && ServiceManager.get.NoticeManager != null && ServiceManager.get.NoticeManager.isActiveAndEnabled)
                return ServiceManager.get.NoticeManager;

            return null;
        }

        /// <summary>
        /// Runs the reference lookup first, then reports whether the panel root, button container
        /// and both templates all exist, the same set SpawnNoticeButtons needs to spawn buttons.
        /// </summary>
        public bool CanShowUpdatePanel
        {
            get
            {
                EnsureUpdatePanelRefs();
                return update_content != null
                    && noticeButtonsContainer != null
                    && noticeAcceptButton != null
                    && noticeCancelButton != null;
            }
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            if (ServiceManager.get != null && ServiceManager.get.NoticeManager == this)
                ServiceManager.get.NoticeManager = null;
        }

        #region Update Panel

        /// <summary>
        /// Resolves each empty update-panel reference: texts and templates by name tokens, and the
        /// button container by the fixed path upd_dialog/down below update_content.
        /// </summary>
        private void EnsureUpdatePanelRefs()
        {
            if (update_content == null)
                return;

            if (updateHeaderText == null)
                updateHeaderText = FindTmpInUpdate("header_txt", "Header", "title");
            if (updateMainText == null)
                updateMainText = FindTmpInUpdate("main_txt", "Main", "body");
            if (noticeButtonsContainer == null)
            {
                var downly = update_content.transform.Find("upd_dialog/down");
                if (downly != null)
                    noticeButtonsContainer = downly;
            }
            if (noticeAcceptButton == null)
                noticeAcceptButton = FindButtonInUpdate("button_agree", "NoticeAcceptButton");
            if (noticeCancelButton == null)
                noticeCancelButton = FindButtonInUpdate("button_deny", "NoticeCancelButton");
        }

        /// <summary>
        /// Returns the first TMP_Text in hierarchy order, inactive ones included, whose name
        /// contains any token, ignoring case; the outer loop runs over texts, so an earlier text
        /// matching a later token beats a later text matching the first token. Returns null when
        /// nothing matches.
        /// </summary>
        private TMP_Text FindTmpInUpdate(params string[] names)
        {
            if (update_content == null)
                return null;
            foreach (var txt in update_content.GetComponentsInChildren<TMP_Text>(true))
            {
                if (txt == null)
                    continue;
                foreach (var n in names)
                {
                    if (txt.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                        return txt;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as FindTmpInUpdate but for Button components, returning null when no name
        /// matches.
        /// </summary>
        private Button FindButtonInUpdate(params string[] names)
        {
            if (update_content == null)
                return null;
            foreach (var btn in update_content.GetComponentsInChildren<Button>(true))
            {
                if (btn == null)
                    continue;
                foreach (var n in names)
                {
                    if (btn.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                        return btn;
                }
            }
            return null;
        }

        private void HideNoticeButtonTemplates()
        {
            if (noticeAcceptButton != null)
                noticeAcceptButton.gameObject.SetActive(false);
            if (noticeCancelButton != null)
                noticeCancelButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Walks backwards so indices stay valid while children are destroyed; Destroy takes effect
        /// at the end of the frame, so the clones still count as children until then.
        /// </summary>
        private void ClearSpawnedNoticeButtons()
        {
            if (noticeButtonsContainer == null)
                return;
            for (int i = noticeButtonsContainer.childCount - 1; i >= 0; i--)
                Destroy(noticeButtonsContainer.GetChild(i).gameObject);
        }

        /// <summary>
        /// Closes the update panel and the media-author card together, removing cloned buttons. The
        /// blur goes off only when the error panel is absent or inactive, and the UI selection is
        /// cleared so no hidden or destroyed button stays selected.
        /// </summary>
        public void HideUpdatePanel()
        {
            ClearSpawnedNoticeButtons();
            HideNoticeButtonTemplates();
            if (mediaAuthorPanel != null)
                mediaAuthorPanel.SetActive(false);
            if (update_content != null)
                update_content.SetActive(false);
            if (error_content == null || !error_content.activeSelf)
                OpenBlurContent(false);
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Shortcut with no version text and closing on any button click.
        /// </summary>
        public void ShowUpdatePanel(string header, string main, string acceptText, string cancelText, Action onAccept, Action onCancel)
        {
            ShowUpdatePanel(header, main, null, acceptText, cancelText, true, onAccept, onCancel);
        }

        /// <summary>
        /// Hides the error, no-connect and reconnect panels, then shows the update panel with the
        /// header, the main text and the spawned buttons.
        /// </summary>
        public void ShowUpdatePanel(string header, string main, string versionInfo, string acceptText, string cancelText, bool closeOnClick, Action onAccept, Action onCancel)
        {
            EnsureUpdatePanelRefs();
            OpenBlurContent(true);
            if (error_content != null)
                error_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(false);
            if (re_connect_content != null)
                re_connect_content.SetActive(false);

            // With no panel the accept path runs straight away, as if the user had agreed;
            // onCancel is not called.
            if (update_content == null)
            {
                onAccept?.Invoke();
                return;
            }

            update_content.SetActive(true);
            HideNoticeButtonTemplates();

            GameLocalization.SetLocalizedText(updateHeaderText, header ?? "");
            if (updateMainText != null)
            {
                string mainText = main ?? "";
                // Version text is appended after a blank line, so main "A" with versionInfo "v"
                // becomes "A\n\nv".
                if (!string.IsNullOrEmpty(versionInfo))
                    mainText += "\n\n" + versionInfo;
                GameLocalization.SetLocalizedText(updateMainText, mainText);
            }

            SpawnNoticeButtons(closeOnClick, acceptText, onAccept, cancelText, onCancel);
        }

        /// <summary>
        /// Replaces the clones in the container with up to two new buttons, accept first, then
        /// cancel, so accept comes first in the container's child order. An empty or null text
        /// skips that button, and both empty leaves the panel with no button. Missing container or
        /// templates log a warning and run onAccept instead.
        /// </summary>
        private void SpawnNoticeButtons(bool closeOnClick, string acceptText, Action onAccept, string cancelText, Action onCancel)
        {
            if (noticeButtonsContainer == null || noticeAcceptButton == null || noticeCancelButton == null)
            {
                Debug.LogWarning("[NoticeManager] noticeButtonsContainer или шаблоны кнопок не назначены.");
                onAccept?.Invoke();
                return;
            }

            ClearSpawnedNoticeButtons();

            if (!string.IsNullOrEmpty(acceptText))
            {
                var btn = Instantiate(noticeAcceptButton, noticeButtonsContainer);
                btn.gameObject.SetActive(true);
                GameLocalization.SetLocalizedText(btn.GetComponentInChildren<TMP_Text>(true), acceptText);
                // Only listeners added from code are removed; listeners set in the inspector on
                // the template stay on the clone.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() =>
                {
                    // The callback runs before HideUpdatePanel, so when closeOnClick is true an
                    // update panel opened from inside the callback is hidden again straight after.
                    onAccept?.Invoke();
                    if (closeOnClick)
                        HideUpdatePanel();
                });
            }

            if (!string.IsNullOrEmpty(cancelText))
            {
                var btn = Instantiate(noticeCancelButton, noticeButtonsContainer);
                btn.gameObject.SetActive(true);
                GameLocalization.SetLocalizedText(btn.GetComponentInChildren<TMP_Text>(true), cancelText);
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() =>
                {
                    onCancel?.Invoke();
                    if (closeOnClick)
                        HideUpdatePanel();
                });
            }
        }

        /// <summary>
        /// Shows the update panel with fixed localized texts and no buttons, so the user cannot
        /// close it; HidePromoWaiting closes it.
        /// </summary>
        public void ShowPromoWaiting()
        {
            EnsureUpdatePanelRefs();
            OpenBlurContent(true);
            if (error_content != null)
                error_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(false);
            if (re_connect_content != null)
                re_connect_content.SetActive(false);

            if (update_content == null)
                return;

            update_content.SetActive(true);
            HideNoticeButtonTemplates();
            ClearSpawnedNoticeButtons();

            if (updateHeaderText != null)
                GameLocalization.SetLocalizedText(updateHeaderText, "Промокод");
            if (updateMainText != null)
                GameLocalization.SetLocalizedText(updateMainText, "Пожалуйста, подождите.\nСистема проверяет промокод...");
        }

        /// <summary>
        /// userId is only logged. With a card assigned, the card opens with placeholders and the
        /// channel data loads unless the URL is blank. Without one, the update panel shows a
        /// loading text, or a no-channel text when the URL is blank, and each path has a single
        /// close button because the cancel text is empty.
        /// </summary>
        public void ShowMediaAuthor(int userId, string fallbackName, string channelUrl)
        {
            Debug.Log($"[Media] ShowMediaAuthor userId={userId} fallbackName='{fallbackName}' channelUrl='{channelUrl}'");

            if (mediaAuthorPanel != null)
            {
                Debug.Log("[Media] Using dedicated mediaAuthorPanel");
                ShowMediaAuthorPanel(fallbackName, channelUrl);
                if (!string.IsNullOrWhiteSpace(channelUrl))
                    StartCoroutine(LoadMediaAuthor(channelUrl, fallbackName));
                else
                    Debug.LogWarning("[Media] channelUrl is empty, API request skipped");
                return;
            }

            Debug.LogWarning("[Media] mediaAuthorPanel is not assigned, using update_content fallback");

            if (string.IsNullOrWhiteSpace(channelUrl))
            {
                ShowUpdatePanel("Автор", fallbackName, "Канал не указан", "ОК", "", true,
                    null, null);
                return;
            }

            ShowUpdatePanel("Автор", "Загрузка данных канала...", "", "Закрыть", "", true,
                null, null);
            StartCoroutine(LoadMediaAuthor(channelUrl, fallbackName));
        }

        /// <summary>
        /// Called only after mediaAuthorPanel was checked for null. Hides the other panels, stores
        /// the channel URL, clears the latest-video URL, writes placeholder texts and clears both
        /// textures so an earlier author's data does not show during the new load.
        /// </summary>
        private void ShowMediaAuthorPanel(string fallbackName, string channelUrl)
        {
            OpenBlurContent(true);
            if (update_content != null)
                update_content.SetActive(false);
            if (error_content != null)
                error_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(false);
            if (re_connect_content != null)
                re_connect_content.SetActive(false);

            mediaAuthorPanel.SetActive(true);
            _mediaChannelUrl = channelUrl ?? "";
            _mediaLatestUrl = "";

            if (mediaAuthorNameText != null)
                mediaAuthorNameText.text = fallbackName ?? GameLocalization.Translate("Автор канала");
            if (mediaAuthorPlatformText != null)
                mediaAuthorPlatformText.text = GameLocalization.Translate("Загрузка...");
            if (mediaAuthorSubscribersText != null)
                mediaAuthorSubscribersText.text = GameLocalization.Translate("Подписчики: загрузка...");
            if (mediaAuthorUrlText != null)
                mediaAuthorUrlText.text = FormatMediaHandle(channelUrl);
            if (mediaAuthorLatestTitleText != null)
                mediaAuthorLatestTitleText.text = GameLocalization.Translate("Загрузка последнего видео...");
            if (mediaAuthorDescriptionText != null)
                mediaAuthorDescriptionText.text = "";
            if (mediaAuthorLiveStatusText != null)
                mediaAuthorLiveStatusText.text = "";
            if (mediaAuthorOpenButton != null)
                mediaAuthorOpenButton.interactable = false;
            if (mediaAuthorPreviewImage != null)
                mediaAuthorPreviewImage.texture = null;
            if (mediaAuthorAvatar != null)
                mediaAuthorAvatar.texture = null;
        }

        /// <summary>
        /// Prefers the latest-video URL and falls back to the channel URL; with both empty nothing
        /// opens.
        /// </summary>
        private void OpenMediaLatestUrl()
        {
            string url = !string.IsNullOrEmpty(_mediaLatestUrl) ? _mediaLatestUrl : _mediaChannelUrl;
            if (!string.IsNullOrEmpty(url))
                Application.OpenURL(url);
        }

        private void OpenMediaChannelUrl()
        {
            if (!string.IsNullOrEmpty(_mediaChannelUrl))
                Application.OpenURL(_mediaChannelUrl);
        }

        private static string FormatMediaHandle(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";

            string trimmed = url.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            string value = slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
            if (value.StartsWith("@", StringComparison.Ordinal))
                return value;
            if (value.Length > 0 && !value.Contains("?"))
                return "@" + value;
            return trimmed;
        }

        /// <summary>
        /// Coroutine behind both card paths: shows the player wait overlay, requests the channel
        /// data, and on a transport error or a reply without success writes error texts to the card
        /// or, without a card, opens the update panel with an error line. On success it fills the
        /// card, then downloads the preview and the avatar one after the other. The overlay is
        /// hidden on every path.
        /// </summary>
        private IEnumerator LoadMediaAuthor(string channelUrl, string fallbackName)
        {
            var status = PlayerStatusManager.Instance;
            if (status != null)
                status.ShowWaitOverlay();

            // The channel URL is escaped so its slashes, question marks and ampersands travel as
            // one query value.
            string url = "https://media-api.example/TS/get_media_channel.php?url=" + Uri.EscapeDataString(channelUrl);
            Debug.Log($"[Media] Request GET {url}");
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                // Execution resumes here once the request finishes; the using block disposes the
                // request when the coroutine leaves it, including through yield break.
                yield return request.SendWebRequest();
                Debug.Log($"[Media] Response result={request.result} code={request.responseCode} error='{request.error}' body='{request.downloadHandler?.text}'");

                // Anything but Success, including HTTP error codes and connection failures, takes
                // this branch.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    if (mediaAuthorPanel != null)
                    {
                        if (mediaAuthorPlatformText != null)
                            mediaAuthorPlatformText.text = GameLocalization.Translate("Ошибка загрузки");
                        if (mediaAuthorSubscribersText != null)
                            mediaAuthorSubscribersText.text = GameLocalization.Translate("Подписчики: нет данных");
                        var failedWaitStatus = PlayerStatusManager.Instance;
                        if (failedWaitStatus != null)
                            failedWaitStatus.HideWaitOverlay();
                        yield break;
                    }

                    PlayerStatusManager.Instance?.HideWaitOverlay();
                    ShowUpdatePanel("Автор", fallbackName, "Не удалось загрузить данные канала", "Закрыть", "", true,
                        null, null);
                    yield break;
                }

                MediaAuthorResponse response = null;
                // Keys absent from the JSON leave their fields unset, so a reply without success
                // reads as false and takes the failure branch below.
                response = JsonUtility.FromJson<MediaAuthorResponse>(request.downloadHandler.text);
                Debug.Log($"[Media] Parsed success={response?.success} platform='{response?.platform}' name='{response?.name}' avatar='{response?.avatar_url}' subscribers={response?.subscribers} url='{response?.url}'");

                if (response == null || !response.success)
                {
                    if (mediaAuthorPanel != null)
                    {
                        if (mediaAuthorPlatformText != null)
                            mediaAuthorPlatformText.text = GameLocalization.Translate("Данные недоступны");
                        if (mediaAuthorSubscribersText != null)
                            mediaAuthorSubscribersText.text = GameLocalization.Translate("Подписчики: нет данных");
                        var failedWaitStatus = PlayerStatusManager.Instance;
                        if (failedWaitStatus != null)
                            failedWaitStatus.HideWaitOverlay();
                        yield break;
                    }

                    PlayerStatusManager.Instance?.HideWaitOverlay();
                    ShowUpdatePanel("Автор", fallbackName, "Данные канала недоступны", "Закрыть", "", true,
                        null, null);
                    yield break;
                }

                // An empty or null name falls back to the caller's name. A count is formatted with
                // group separators in the current culture, so 12345 becomes "12,345" under an
                // English culture, and a negative count becomes the no-data text.
                string resolvedName = string.IsNullOrEmpty(response.name) ? fallbackName : response.name;
                string subscribersText = response.subscribers < 0 ? "нет данных" : response.subscribers.ToString("N0");
                // A null latest_url becomes empty, which makes the open button fall back to the
                // channel URL.
                _mediaLatestUrl = response.latest_url ?? "";

                if (mediaAuthorNameText != null)
                    mediaAuthorNameText.text = resolvedName;
                if (mediaAuthorSubscribersText != null)
                    mediaAuthorSubscribersText.text = GameLocalization.Translate($"Подписчики: {subscribersText}");
                if (mediaAuthorPlatformText != null)
                    mediaAuthorPlatformText.text = GameLocalization.Translate($"Платформа: {response.platform}");
                if (mediaAuthorUrlText != null)
                    mediaAuthorUrlText.text = FormatMediaHandle(response.url ?? channelUrl);
                // Enabled from the channel URL passed by the caller, not from the URL in the
                // response.
                if (mediaAuthorUrlButton != null)
                    mediaAuthorUrlButton.interactable = !string.IsNullOrEmpty(_mediaChannelUrl);
                if (mediaAuthorLatestTitleText != null)
                    mediaAuthorLatestTitleText.text = string.IsNullOrEmpty(response.latest_title) ? "Видео пока нет" : response.latest_title;
                if (mediaAuthorDescriptionText != null)
                    mediaAuthorDescriptionText.text = response.description ?? "";
                if (mediaAuthorLiveStatusText != null)
                    mediaAuthorLiveStatusText.text = GameLocalization.Translate(response.is_live ? "В ЭФИРЕ" : "Последнее видео");
                // ?? falls back only on null, so a latest_url of "" with a url present leaves the
                // button disabled, while a null latest_url with a url present enables it.
                if (mediaAuthorOpenButton != null)
                    mediaAuthorOpenButton.interactable = !string.IsNullOrEmpty(response.latest_url ?? response.url);

                // The overlay is hidden before this download starts, so the preview loads while
                // the filled card is already shown.
                if (mediaAuthorPreviewImage != null && !string.IsNullOrEmpty(response.preview_url))
                {
                    PlayerStatusManager.Instance?.HideWaitOverlay();

                    using (UnityWebRequest imageRequest = UnityWebRequestTexture.GetTexture(response.preview_url))
                    {
                        yield return imageRequest.SendWebRequest();
                        // On a failed download the preview stays empty, as ShowMediaAuthorPanel
                        // left it.
                        if (imageRequest.result == UnityWebRequest.Result.Success)
                            mediaAuthorPreviewImage.texture = DownloadHandlerTexture.GetContent(imageRequest);
                    }
                }

                // Also covers the path where no preview is downloaded.
                var waitStatus = PlayerStatusManager.Instance;
                if (waitStatus != null)
                    waitStatus.HideWaitOverlay();

                // The avatar is fetched only after the preview download has finished.
                if (mediaAuthorAvatar != null && !string.IsNullOrEmpty(response.avatar_url))
                {
                    Debug.Log($"[Media] Request avatar {response.avatar_url}");
                    using (UnityWebRequest avatarRequest = UnityWebRequestTexture.GetTexture(response.avatar_url))
                    {
                        yield return avatarRequest.SendWebRequest();
                        Debug.Log($"[Media] Avatar response result={avatarRequest.result} code={avatarRequest.responseCode} error='{avatarRequest.error}'");
                        if (avatarRequest.result == UnityWebRequest.Result.Success)
                            mediaAuthorAvatar.texture = DownloadHandlerTexture.GetContent(avatarRequest);
                    }
                }
                else
                {
                    Debug.LogWarning("[Media] Avatar field is empty or mediaAuthorAvatar is not assigned");
                }

                // When the card has neither a name text nor an avatar, the summary goes to the
                // update panel; when there is no card at all, the channel URL is added on a new
                // line, giving main text followed by a blank line, then the subscriber line and
                // the URL.
                if (mediaAuthorNameText == null && mediaAuthorAvatar == null)
                    ShowUpdatePanel("Автор канала", resolvedName, $"Подписчики: {subscribersText}", "Закрыть", "", true,
                        null, null);
                else if (mediaAuthorPanel == null)
                    ShowUpdatePanel("Автор канала", resolvedName, $"Подписчики: {subscribersText}\n{response.url}", "Закрыть", "", true,
                        null, null);

            }
        }

        /// <summary>
        /// Same as HideUpdatePanel, so it also removes cloned buttons and hides the media-author
        /// card.
        /// </summary>
        public void HidePromoWaiting()
        {
            HideUpdatePanel();
        }

        #endregion

        #region Reconnect Panel

        /// <summary>
        /// Fills empty reconnect texts from the panel's children; with no name match both fall back
        /// to the first text in the panel.
        /// </summary>
        private void EnsureReconnectPanelRefs()
        {
            if (re_connect_content == null)
                return;

            if (reconnectHeaderText == null)
                reconnectHeaderText = FindTmpInPanel(re_connect_content, "header", "title", "reconnect");
            // If the panel holds a single text whose name matches no token, header and body
            // resolve to the same object, and the body text written later replaces the header.
            if (reconnectBodyText == null)
                reconnectBodyText = FindTmpInPanel(re_connect_content, "main", "body", "text", "message");
        }

        /// <summary>
        /// Returns the first TMP_Text in hierarchy order, inactive ones included, whose name
        /// contains any token, ignoring case. If none matches, it returns the first text found, or
        /// null when the panel has no text.
        /// </summary>
        private static TMP_Text FindTmpInPanel(GameObject panel, params string[] nameTokens)
        {
            if (panel == null)
                return null;

            TMP_Text first = null;
            foreach (var txt in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                if (txt == null)
                    continue;
                if (first == null)
                    first = txt;
                foreach (var token in nameTokens)
                {
                    if (txt.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                        return txt;
                }
            }

            return first;
        }

        /// <summary>
        /// Uses default localized header and body texts.
        /// </summary>
        public void ShowReconnecting()
        {
            ShowReconnecting("Переподключение...", "Восстанавливаем соединение с сервером...");
        }

        /// <summary>
        /// Hides the update, error and no-connect panels and shows the reconnect panel; a null
        /// header falls back to the default header and a null body becomes empty.
        /// </summary>
        public void ShowReconnecting(string header, string body)
        {
            EnsureReconnectPanelRefs();
            OpenBlurContent(true);
            if (update_content != null)
                update_content.SetActive(false);
            if (error_content != null)
                error_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(false);
            if (re_connect_content != null)
                re_connect_content.SetActive(true);
            if (reconnectHeaderText != null)
                GameLocalization.SetLocalizedText(reconnectHeaderText, header ?? "Переподключение...");
            if (reconnectBodyText != null)
                GameLocalization.SetLocalizedText(reconnectBodyText, body ?? "");
        }

        /// <summary>
        /// Unlike the other Show methods, this leaves the update and error panels as they are.
        /// Clicking either button only runs the callback; the panel stays open until
        /// HideConnectPanels or another Show call hides it.
        /// </summary>
        public void ShowNoConnect(Action onRetry, Action onExit)
        {
            OpenBlurContent(true);
            if (re_connect_content != null)
                re_connect_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(true);

            if (noConnectRetryButton != null)
            {
                noConnectRetryButton.onClick.RemoveAllListeners();
                noConnectRetryButton.onClick.AddListener(() => onRetry?.Invoke());
            }
            if (noConnectExitButton != null)
            {
                noConnectExitButton.onClick.RemoveAllListeners();
                noConnectExitButton.onClick.AddListener(() => onExit?.Invoke());
            }
        }

        /// <summary>
        /// Hides both connection panels, then opens the error panel with a single OK button whose
        /// click closes the panel and runs onOk.
        /// </summary>
        public void ShowGameReconnectFailed(Action onOk)
        {
            HideConnectPanels();
            FastSuccess("Соединение", "Не удалось переподключиться к игре.", "", onOk);
        }

        #endregion

        #region Connect panels

        /// <summary>
        /// Keeps the blur while the error panel is active, because that panel still needs its
        /// backdrop.
        /// </summary>
        public void HideConnectPanels()
        {
            if (re_connect_content != null)
                re_connect_content.SetActive(false);
            if (no_connect_content != null)
                no_connect_content.SetActive(false);
            if (error_content == null || !error_content.activeSelf)
                OpenBlurContent(false);
        }

        /// <summary>
        /// Turns the blur off without checking which other panels are still active.
        /// </summary>
        private void CloseError()
        {
            OpenBlurContent(false);
            if (error_content != null)
                error_content.SetActive(false);
        }


        #endregion

        #region Error

        /// <summary>
        /// Does nothing when no blur object is assigned.
        /// </summary>
        public void OpenBlurContent(bool swch)
        {
            if (blur_content != null)
                blur_content.SetActive(swch);
        }

        /// <summary>
        /// Builds a vertical two-text notice with one button: body goes to slot 2 and add to slot
        /// 3. An empty add still activates slot 3, with empty text.
        /// </summary>
        public void FastError(string title, Args.ArgsButton button, string body, string add)
        {
            string _title = title;
            Args args = new Args
            {
                bodys = new List<Args.ArgsBody>
                {
                    new Args.ArgsBody { body = body, type = Args.ArgsBody.ArgsBody_Type.BodyTxt },
                    new Args.ArgsBody { body = add, type = Args.ArgsBody.ArgsBody_Type.AddTxt }
                },
                body_type = Args.BodyType.Vertical,
                buttons = new List<Args.ArgsButton> { button }
            };
            ErrorInit(_title, args);
        }

        /// <summary>
        /// The Agree type gives the OK button the filled style without an outline.
        /// </summary>
        public void FastSuccess(string title, string body, string add = "", Action onOk = null)
        {
            FastError(
                title,
                new Args.ArgsButton
                {
                    but_txt = "ОК",
                    type = Args.ArgsButton.ArgsBtn_Type.Agree,
                    on_click = onOk
                },
                body,
                add);
        }

        /// <summary>
        /// Closes the error panel without running any button callback.
        /// </summary>
        public void DismissNotice()
        {
            CloseError();
        }

        /// <summary>
        /// Passes the lists through unchanged; a null buttons list leaves every button slot hidden,
        /// and a null bodys list leaves every body slot hidden.
        /// </summary>
        public void FastError(string title, List<Args.ArgsButton> buttons, List<Args.ArgsBody> bodys, Args.BodyType body_type)
        {
            var args = new Args
            {
                bodys = bodys,
                body_type = body_type,
                buttons = buttons
            };
            ErrorInit(title, args);
        }

        /// <summary>
        /// Styles and wires one error button slot; an index outside error_btns or a null slot only
        /// logs a warning.
        /// </summary>
        public void SetErrorButton(int id, Args.ArgsButton arg)
        {
            if (error_btns == null || id < 0 || id >= error_btns.Length || error_btns[id] == null)
            {
                Debug.LogWarning($"[NoticeManager] SetErrorButton: slot {id} missing");
                return;
            }

            var item = error_btns[id];
            item.SetActive(true);

            // Any Outline added by earlier styling is destroyed.
            var outline = item.GetComponent<Outline>();
            if (outline != null)
                Destroy(outline);

            var btn = item.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                // CloseError runs before the callback, so a callback that opens a new error notice
                // through ErrorInit is not closed by this click.
                btn.onClick.AddListener(() =>
                {
                    CloseError();
                    arg.on_click?.Invoke();
                });
            }

            // The label is expected as a TMP_Text on the slot's first child; a null text shows the
            // OK label.
            if (item.transform.childCount > 0)
            {
                TMP_Text txt = item.transform.GetChild(0).GetComponent<TMP_Text>();
                if (txt != null)
                    GameLocalization.SetLocalizedText(txt, arg.but_txt ?? "ОК");
            }

            // Agree gets a fill without an outline; Deny and any other type get their own fill
            // plus an outline.
            if (arg.type == Args.ArgsButton.ArgsBtn_Type.Agree)
                SetErrorButtonColor(item, Assist.Recolor(216, 57, 57, 1), false);
            else if (arg.type == Args.ArgsButton.ArgsBtn_Type.Deny)
                SetErrorButtonColor(item, Assist.Recolor(38, 38, 38, 1), true);
            else
                SetErrorButtonColor(item, Assist.Recolor(120, 120, 120, 1), true);
        }

        /// <summary>
        /// Sets the slot's Image color and, when asked, adds or reuses an Outline with 40 percent
        /// white at an offset of 0.2.
        /// </summary>
        private static void SetErrorButtonColor(GameObject item, Color color, bool addOutline)
        {
            if (item == null)
                return;

            var image = item.GetComponent<Image>();
            if (image != null)
                image.color = color;

            if (!addOutline)
                return;

            var outline = item.GetComponent<Outline>();
            if (outline == null)
                outline = item.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 1f, 1f, 0.4f);
            outline.effectDistance = new Vector2(0.2f, 0.2f);
        }

        #endregion

        /// <summary>
        /// Describes one error notice: buttons map to slots by position, each body maps to a slot
        /// by its type, and body_type picks the vertical or horizontal slot set. It is a struct, so
        /// copies are independent, though they share the same List objects.
        /// </summary>
        public struct Args
        {
            public List<ArgsButton> buttons;
            public BodyType body_type;
            public List<ArgsBody> bodys;

            /// <summary>
            /// body must be a Sprite for the image types and a non-null value for the text types,
            /// which are converted with ToString.
            /// </summary>
            public struct ArgsBody
            {
                public object body;
                public ArgsBody_Type type;

                /// <summary>
                /// Each value's position matches its slot index in ErrorInit, from Img at 0 to
                /// CodeTxt at 4.
                /// </summary>
                public enum ArgsBody_Type
                {
                    Img,
                    ImgPanaram,
                    BodyTxt,
                    AddTxt,
                    CodeTxt
                }
            }

            /// <summary>
            /// on_click runs after the error panel has closed; type selects the button's color
            /// style in SetErrorButton.
            /// </summary>
            public struct ArgsButton
            {
                public string but_txt;
                public ArgsBtn_Type type;
                public Action on_click;

                public enum ArgsBtn_Type
                {
                    Agree,
                    Deny,
                    Neutral
                }
            }

            /// <summary>
            /// Selects error_ver_bodys for Vertical and error_hor_bodys for Horizontal.
            /// </summary>
            public enum BodyType
            {
                Vertical,
                Horizontal
            }
        }
    }
}
