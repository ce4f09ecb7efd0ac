/*
 * Fills one clan entry in the UI from a ClanData record: SetClanData writes the name, tag and
 * status label, sets the join button, points the details and profile buttons at the clan profile
 * through the Menu singleton, and starts a coroutine that loads the avatar. The join button's
 * shown state comes from the clan type, an optional application_sent field read by reflection, and
 * whether Menu reports a current clan id. A click rechecks those conditions and hands the request
 * to a Menu coroutine, passing this entry along. The avatar loads only if the entry is active when
 * SetClanData runs.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using TallaFen.TS.Accounts; // Добавлено для ProfileManager

namespace TallaFen.TS.Clan
{
    /// <summary>
    /// The clanData field holds the record last passed to SetClanData. The click handler and the
    /// status check both read it, so SetClanData must run before either; until then the field is
    /// null.
    /// </summary>
    public class ClanItem : MonoBehaviour
    {
        public Text clanNameText;
        public Text clanTagText;
        public Text clanStatusText; // "Можно вступить" или "Нужна заявка"
        public Image clanAvatarImage;
        public Button viewDetailsButton;
        public Button joinOrApplyButton;
        public Text joinOrApplyButtonText; // Текст на кнопке "Вступить" или "Подать заявку"
        /// <summary>
        /// Sprite shown when the avatar URL is empty or the download returns no texture.
        /// </summary>
        public Sprite defoltClanAva;
        public Button viewProfileButton;
        private ClanData clanData;
        
        /// <summary>
        /// Turns on every assigned text and image, and activates and enables both buttons, so an
        /// entry whose prefab has them off still shows. Unassigned references are skipped here and
        /// are logged later by SetClanData.
        /// </summary>
        void Awake()
        {
            // Включаем все UI компоненты при инициализации
            if (clanNameText != null)
            {
                clanNameText.enabled = true;
            }
            
            if (clanTagText != null)
            {
                clanTagText.enabled = true;
            }
            
            if (clanStatusText != null)
            {
                clanStatusText.enabled = true;
            }
            
            if (clanAvatarImage != null)
            {
                clanAvatarImage.enabled = true;
            }
            
            if (viewDetailsButton != null)
            {
                viewDetailsButton.gameObject.SetActive(true);
                viewDetailsButton.enabled = true;
                
                // Убеждаемся, что Image компонент кнопки включен
                Image buttonImage = viewDetailsButton.GetComponent<Image>();
                if (buttonImage != null)
                {
                    buttonImage.enabled = true;
                }
            }
            
            if (joinOrApplyButton != null)
            {
                joinOrApplyButton.gameObject.SetActive(true);
                joinOrApplyButton.enabled = true;
                
                // Убеждаемся, что Image компонент кнопки включен
                Image buttonImage = joinOrApplyButton.GetComponent<Image>();
                if (buttonImage != null)
                {
                    buttonImage.enabled = true;
                }
            }
            
            if (joinOrApplyButtonText != null)
            {
                joinOrApplyButtonText.enabled = true;
            }
        }

        /// <summary>
        /// Sets the button in three passes: a pass by clan type, an application_sent override, and
        /// a final pass. When both button references are assigned, the final pass overwrites the
        /// earlier two. Each missing reference is logged and its step skipped, so the method does
        /// not throw on them.
        /// </summary>
        public void SetClanData(ClanData clan)
        {
            clanData = clan;
            if (clanNameText != null)
            {
                clanNameText.text = clan.clan_name;
            }
            else
            {
                Debug.LogError("clanNameText не назначен!");
            }
            if (clanTagText != null)
            {
                clanTagText.text = clan.clan_tag;
            }
            else
            {
                Debug.LogError("clanTagText не назначен!");
            }
            if (viewDetailsButton != null)
            {
                // Clearing listeners first keeps a single handler when the same entry is filled
                // again. The lambda uses the clan argument, not the clanData field.
                viewDetailsButton.onClick.RemoveAllListeners();
                viewDetailsButton.onClick.AddListener(() => {
                    if (UI.Menu.Instance != null)
                    {
                        UI.Menu.Instance.OpenClanProfileFromPanel(clan, UI.Menu.Instance.clanFindClanTabController);
                    }
                });
            }
            else
            {
                Debug.LogError("viewDetailsButton не назначен!");
            }
            if (clanStatusText == null)
            {
                Debug.LogError("clanStatusText не назначен!");
            }
            if (joinOrApplyButton == null)
            {
                Debug.LogError("joinOrApplyButton не назначен!");
            }
            else if (joinOrApplyButtonText == null)
            {
                Debug.LogError("joinOrApplyButtonText не назначен! (проверьте ссылку в инспекторе)");
            }
            else
            {
                // Example: type "closed" shows the translated "Закрыто" on both the label and the
                // button and disables the button. Type "open" or "application" leaves the button
                // clickable.
                switch (clan.type)
                {
                    case "open":
                        if (clanStatusText != null)
                        {
                            clanStatusText.text = UI.GameLocalization.Translate("Можно вступить");
                            clanStatusText.gameObject.SetActive(true);
                        }
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Можно вступить");
                        joinOrApplyButton.interactable = true;
                        break;
                    case "application":
                        if (clanStatusText != null)
                        {
                            clanStatusText.text = UI.GameLocalization.Translate("Нужно отправить заявку");
                            clanStatusText.gameObject.SetActive(true);
                        }
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Нужно отправить заявку");
                        joinOrApplyButton.interactable = true;
                        break;
                    case "closed":
                        if (clanStatusText != null)
                        {
                            clanStatusText.text = UI.GameLocalization.Translate("Закрыто");
                            clanStatusText.gameObject.SetActive(true);
                        }
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Закрыто");
                        joinOrApplyButton.interactable = false;
                        break;
                    // An unknown type hides and empties the status label but leaves the button
                    // text and interactable state as they were.
                    default:
                        if (clanStatusText != null)
                        {
                            clanStatusText.text = "";
                            clanStatusText.gameObject.SetActive(false);
                        }
                        break;
                }
            }
            // --- ОБРАБОТКА ПОЛЯ application_sent ---
            bool appSent = false;
            // The field is looked up by name at runtime. If ClanData has no public instance field
            // named application_sent, GetField returns null and appSent stays false.
            var appSentField = clan.GetType().GetField("application_sent");
            if (appSentField != null)
            {
                object val = appSentField.GetValue(clan);
                // Accepts three representations. Examples: bool true gives true; int 0 gives false
                // and any other int gives true; string "1" or "TRUE" gives true, and "yes" gives
                // false.
                if (val is bool) appSent = (bool)val;
                else if (val is int) appSent = ((int)val) != 0;
                else if (val is string) appSent = ((string)val) == "1" || ((string)val).ToLowerInvariant() == "true";
            }
            if (joinOrApplyButton != null)
            {
                if (appSent)
                {
                    joinOrApplyButton.interactable = false;
                    if (joinOrApplyButtonText != null)
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Заявка отправлена");
                }
            }
            // --- КОНЕЦ ХЕНДЛА ---
            string avatarUrl = clan.avatar_url.StartsWith("http", System.StringComparison.Ordinal) ? clan.avatar_url : "https://" + clan.avatar_url;
            if (clanAvatarImage != null)
            {
                // Unity cannot start a coroutine on an inactive GameObject. In that case the
                // avatar keeps whatever sprite it already had.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(LoadAvatar(avatarUrl));
                }
                else
                {
                    Debug.LogWarning("ClanItem: GameObject не активен, корутина не запущена!");
                }
            }
            else
            {
                Debug.LogError("clanAvatarImage �� ��������!");
            }
            if (viewProfileButton != null)
            {
                viewProfileButton.onClick.RemoveAllListeners();
                // Opens the same profile view as the details button, but through
                // OnViewProfileClicked, which logs when Menu is missing.
                viewProfileButton.onClick.AddListener(() => OnViewProfileClicked(clan));
            }
            // Определяем, состоит ли текущий пользователь в клане
            bool userInClan = false;
            if (UI.Menu.Instance != null)
            {
                // Any non-empty CurrentClanId counts as being in a clan. The id is not compared
                // with this clan's id.
                userInClan = !string.IsNullOrEmpty(UI.Menu.Instance.CurrentClanId);
            }
            // This sets the final button state. If the user is in a clan, the button is disabled
            // with the in-clan text whatever the clan type. Otherwise a sent application keeps the
            // button disabled with the sent text, else the state follows the type,
            // and an unknown type gives a disabled button with empty text.
            if (joinOrApplyButton != null && joinOrApplyButtonText != null)
            {
                if (!userInClan && !appSent)
                {
                    // обычная логика
                    switch (clan.type)
                    {
                        case "open":
                            joinOrApplyButton.interactable = true;
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Можно вступить");
                            break;
                        case "application":
                            joinOrApplyButton.interactable = true;
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Нужно отправить заявку");
                            break;
                        case "closed":
                            joinOrApplyButton.interactable = false;
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Закрыто");
                            break;
                        default:
                            joinOrApplyButton.interactable = false;
                            joinOrApplyButtonText.text = "";
                            break;
                    }
                }
                else if (!userInClan)
                {
                    joinOrApplyButton.interactable = false;
                    joinOrApplyButtonText.text = UI.GameLocalization.Translate("Заявка отправлена");
                }
                else
                {
                    joinOrApplyButton.interactable = false;
                    joinOrApplyButtonText.text = UI.GameLocalization.Translate("Вы в клане");
                }
            }
        }

        /// <summary>
        /// Opens the clan profile with the find-clan tab controller as the source panel, or logs an
        /// error if no Menu instance exists.
        /// </summary>
        private void OnViewProfileClicked(ClanData clan)
        {
            if (UI.Menu.Instance != null)
            {
                UI.Menu.Instance.OpenClanProfileFromPanel(clan, UI.Menu.Instance.clanFindClanTabController);
            }
            else
            {
                Debug.LogError("[CLAN UI] Menu.Instance not found!");
            }
        }

        /// <summary>
        /// Uses the default sprite for an empty URL. Otherwise it tries the disk cache and then a
        /// download, with the same URL and "clan_avatar_" prefix for both. It falls back to the
        /// default sprite when the download gives nothing.
        /// </summary>
        IEnumerator LoadAvatar(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogWarning("URL аватара клана пустой. Устанавливается дефолтная аватарка.");
                if (clanAvatarImage != null)
                {
                    clanAvatarImage.sprite = defoltClanAva;
                }
                yield break;
            }
            // Сначала проверяем кэш через унифицированный кэш
            Texture2D cachedTexture;
            if (UnifiedImageCache.TryLoadTextureFromDisk(url, out cachedTexture, "clan_avatar_"))
            {
                if (clanAvatarImage != null)
                {
                    // The sprite covers the whole texture with a centred pivot. The colour is
                    // reset to white so a tinted placeholder does not tint the avatar.
                    clanAvatarImage.sprite = Sprite.Create(cachedTexture, new Rect(0f, 0f, (float)cachedTexture.width, (float)cachedTexture.height), new Vector2(0.5f, 0.5f));
                    clanAvatarImage.color = Color.white;
                }
                yield break; // Выходим, если нашли в кэше
            }
            // Если в кэше нет, скачиваем через унифицированный кэш
            Texture2D downloaded = null;
            // The download hands its texture back through the callback. If the callback never
            // gives one, downloaded stays null and the fallback branch runs.
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_", (t) => { downloaded = t; });
            if (downloaded != null && clanAvatarImage != null)
            {
                clanAvatarImage.sprite = Sprite.Create(downloaded, new Rect(0f, 0f, (float)downloaded.width, (float)downloaded.height), new Vector2(0.5f, 0.5f));
                clanAvatarImage.color = Color.white;
            }
            else if (clanAvatarImage != null)
            {
                clanAvatarImage.sprite = defoltClanAva;
            }
        }

        /// <summary>
        /// Asks the server for this user's relation to clanData, then sets the button. Being in a
        /// clan takes precedence over a sent application, which takes precedence over the clan
        /// type.
        /// </summary>
        IEnumerator CheckApplicationStatusAndUpdateButton()
        {
            int userId = ProfileManager.instance.userId;
            // Sends ProfileManager's user id and clanData.id as query parameters, so both
            // ProfileManager.instance and clanData must be set.
            string url = $"https://game-backend.example/TS/check_clan_application_status.php?user_id={userId}&clan_id={clanData.id}";
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();

            bool applicationSent = false;
            bool inClan = false;
            if (www.result == UnityWebRequest.Result.Success)
            {
                string json = www.downloadHandler.text;
                try {
                    var response = JsonUtility.FromJson<ClanApplicationStatusResponse>(json);
                    Debug.Log($"[CLAN UI] Application status check: in_clan={response.in_clan}, app_sent={response.application_sent}, status={response.application_status}");
                    applicationSent = response.application_sent;
                    inClan = response.in_clan;
                    // A non-empty application_status replaces the boolean flags. "pending" marks
                    // the application as sent. "approved" marks it as sent and the user as in the
                    // clan. Any other status clears applicationSent but keeps the server's in_clan
                    // value.
                    if (!string.IsNullOrEmpty(response.application_status))
                    {
                        applicationSent = (response.application_status == "pending" || response.application_status == "approved");
                        if (response.application_status == "approved")
                        {
                            inClan = true;
                        }
                    }
                } catch (System.Exception ex) {
                    // A parse failure leaves both flags false, the same as a failed request, so
                    // the button falls through to the type-based state.
                    Debug.LogWarning("[CLAN UI] Ошибка парсинга статуса заявки: " + ex.Message + "\nJSON: " + json);
                }
            }
            if (joinOrApplyButton != null)
            {
                if (inClan)
                {
                    joinOrApplyButton.interactable = false;
                    if (joinOrApplyButtonText != null)
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Вы в клане");
                }
                else if (applicationSent)
                {
                    joinOrApplyButton.interactable = false;
                    if (joinOrApplyButtonText != null)
                        joinOrApplyButtonText.text = UI.GameLocalization.Translate("Заявка отправлена");
                }
                else
                {
                    joinOrApplyButton.interactable = true;
                    if (joinOrApplyButtonText != null)
                    {
                        // Any type other than "open" or "application" shows the closed text, while
                        // the button stays interactable from the line above.
                        if (clanData.type == "open")
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Можно вступить");
                        else if (clanData.type == "application")
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Нужно отправить заявку");
                        else
                            joinOrApplyButtonText.text = UI.GameLocalization.Translate("Закрыто");
                    }
                }
            }
        }

        /// <summary>
        /// Stops when the button is disabled, when Menu reports a current clan, or when the clan is
        /// closed. In the last two cases it also disables the button with a matching text.
        /// Otherwise it passes the clan id and this entry to Menu's join-or-apply coroutine.
        /// </summary>
        public void OnJoinOrApplyButtonClicked()
        {
            Debug.Log($"[CLAN UI] OnJoinOrApplyButtonClicked: clanData={{id={clanData.id}, name={clanData.clan_name}, type={clanData.type}}}, currentClanId={UI.Menu.Instance?.CurrentClanId ?? "null"}");
            if (joinOrApplyButton != null && !joinOrApplyButton.interactable)
            {
                Debug.Log("[CLAN UI] Кнопка неактивна, действие не выполняется.");
                return;
            }
            // Проверяем, состоит ли пользователь уже в клане через CurrentClanId
            if (UI.Menu.Instance != null && !string.IsNullOrEmpty(UI.Menu.Instance.CurrentClanId))
            {
                Debug.Log("[CLAN UI] Уже в клане, повторное вступление невозможно.");
                joinOrApplyButtonText.text = UI.GameLocalization.Translate("Вы уже в клане");
                joinOrApplyButton.interactable = false;
                return;
            }
            if (clanData.type == "closed")
            {
                Debug.Log($"[CLAN UI] Клан закрыт для вступления: id={clanData.id}");
                joinOrApplyButtonText.text = UI.GameLocalization.Translate("Закрыто");
                joinOrApplyButton.interactable = false;
                return;
            }
            Debug.Log($"[CLAN UI] Попытка вступить/подать заявку в клан: id={clanData.id}, type={clanData.type}");
            // The coroutine is started on Menu, so it belongs to that object and keeps running if
            // this entry is disabled.
            UI.Menu.Instance.StartCoroutine(UI.Menu.Instance.ApplyOrJoinClanCoroutine(clanData.id, this));
        }

        /// <summary>
        /// Puts the button into the in-clan state (disabled, in-clan text) and ends in the same
        /// frame.
        /// </summary>
        IEnumerator JoinClanAndDisableButton(string clanId)
        {
            Debug.Log($"[CLAN UI] (STUB) Вступление в клан: {clanId}");
            // После вступления обновить UI и отключить кнопки
            if (joinOrApplyButton != null)
            {
                joinOrApplyButton.interactable = false;
                if (joinOrApplyButtonText != null)
                {
                    joinOrApplyButtonText.text = UI.GameLocalization.Translate("Вы в клане");
                }
            }
            yield break;
        }

        /// <summary>
        /// Puts the button into the application-sent state (disabled, sent text) and ends in the
        /// same frame.
        /// </summary>
        IEnumerator ApplyToClanAndDisableButton(string clanId)
        {
            Debug.Log($"[CLAN UI] (STUB) Отправка заявки в клан: {clanId}");
            // После отправки заявки обновить UI и отключить кнопки
            if (joinOrApplyButton != null)
            {
                joinOrApplyButton.interactable = false;
                if (joinOrApplyButtonText != null)
                {
                    joinOrApplyButtonText.text = UI.GameLocalization.Translate("Заявка отправлена");
                }
            }
            yield break;
        }

        /// <summary>
        /// Posts the user id and clan id as form fields. On success the reply text is parsed into
        /// ServerResponse.
        /// </summary>
        IEnumerator SendClanApplication(string clanId)
        {
            WWWForm form = new WWWForm();
            form.AddField("userId", ProfileManager.instance.userId);
            form.AddField("clanId", clanId);
            string url = "https://game-backend.example/TS/send_clan_application.php";
            UnityWebRequest www = UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                string jsonResponse = www.downloadHandler.text;
                ServerResponse response = JsonUtility.FromJson<ServerResponse>(jsonResponse);
            }
        }

        /// <summary>
        /// JsonUtility matches JSON keys to these field names exactly. A key missing from the reply
        /// leaves its field at the default: false for the flags and null for the status.
        /// </summary>
        [System.Serializable]
        private class ClanApplicationStatusResponse
        {
            public bool application_sent;
            public bool in_clan;
            public string application_status; // "none", "pending", "approved", "rejected", "left"
        }
    }
}
