/*
 * Drives a two-panel authentication screen. The right column is rebuilt from prefabs for password
 * login, login by emailed code, and registration. The fixed left fields handle password recovery:
 * email, send-code button and code field. RenderStep is the single rebuild point. It clears
 * spawned children, re-activates the fixed fields, draws the view chosen by _flow and the
 * sent-code flags, then recolours the step highlights. Server calls run as coroutines that share
 * one _busy guard and one 60-second send cooldown. Each successful path ends in FinishLogin, which
 * saves the session, hides the panel and raises onLoginSuccess.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Авторизация: левое поле восстановления, правый столбец вход/регистрация.
    /// Подсветка: правый блок по умолчанию; при работе с полями слева — левый.
    /// </summary>
    public class AuthWizardController : MonoBehaviour
    {
        /// <summary>
        /// Endpoint file names are appended directly to this value, so it must keep its trailing
        /// slash; for example BaseUrl + "login.php".
        /// </summary>
        private const string BaseUrl = "https://game-auth.example/TS/";
        /// <summary>
        /// ClearPending deletes all five of these PlayerPrefs keys and saves. That happens on every
        /// flow reset and after a successful login.
        /// </summary>
        private const string PrefsPending = "AuthWizard_Pending";
        private const string PrefsEmail = "AuthWizard_Email";
        private const string PrefsFlow = "AuthWizard_Flow";
        private const string PrefsStep = "AuthWizard_Step";
        private const string PrefsCodeSent = "AuthWizard_CodeSent";

        public Text titleText;
        public Text subtitleText;
        public InputField fixedEmailInput;
        public Button fixedSendCodeButton;
        public InputField fixedCodeInput;
        public InputField inputFieldPrefab;
        [Tooltip("Если поля TMP — укажи сюда (приоритет над inputFieldPrefab)")]
        public TMP_InputField tmpInputFieldPrefab;
        public Button continueButtonPrefab;
        public Button backButtonPrefab;
        public Image leftStep1Highlight;
        public Image leftStep2Highlight;
        public Image leftStep3Highlight;
        public Image rightLoginHighlight;
        public Transform inputsContainer;
        public Transform buttonsContainer;

        /// <summary>Вызывается после успешного входа с userId.</summary>
        public System.Action<int> onLoginSuccess;
        /// <summary>Авторизация закрыта из главного экрана — вернуться к сплэшу.</summary>
        public System.Action onCloseToSignInView;

        /// <summary>
        /// Colour for the active step's highlight image. ApplyHighlight assigns it whole, replacing
        /// the image colour.
        /// </summary>
        public Color highlightTint = new Color(0.91f, 0.63f, 0.13f, 0.32f);
        /// <summary>
        /// Black at 0.42 alpha. Applied to the inactive side: the three left steps while the right
        /// column is active, or the right block while a left step is active.
        /// </summary>
        public Color dimTint = new Color(0f, 0f, 0f, 0.42f);
        /// <summary>
        /// Alpha 0, so an idle left step image becomes fully transparent. Used for the non-current
        /// left steps while the left side is active.
        /// </summary>
        public Color idleTint = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Selects which view RenderStep builds. _step is stored and restored alongside it in
        /// _history, but every assignment in this class sets it to 0.
        /// </summary>
        private Flow _flow = Flow.LoginPassword;
        private int _step;
        private bool _forgotCodeSent;
        private bool _loginCodeSent;
        private bool _registerLinkSent;
        /// <summary>
        /// Right-column code view is shown only when this and _loginCodeSent are both true.
        /// Otherwise the password form is drawn.
        /// </summary>
        private bool _loginByCodeUi; // правый блок показывает ввод кода
        /// <summary>
        /// Set by focus or typing in the fixed left fields and cleared by EngageRightLogin. It
        /// moves the highlight to the left side even when the flow is a right-side flow.
        /// </summary>
        private bool _leftForgotEngaged; // пользователь работает с полями слева
        /// <summary>
        /// Guards every server coroutine against overlapping requests. It also makes Update ignore
        /// back presses while a request is in flight.
        /// </summary>
        private bool _busy;
        private bool _open;
        private CodeMode _codeMode = CodeMode.Off;
        /// <summary>
        /// Absolute Time.unscaledTime at which sending is allowed again. It is shared by the
        /// forgot, login-code and register sends, so sending one code blocks all three for 60
        /// seconds.
        /// </summary>
        private float _sendCodeCooldownUntil;
        private const float SendCodeCooldownSec = 60f;
        /// <summary>
        /// The spawned right-column button that RefreshCooldownButtons relabels and re-enables. It
        /// is reset to null by ClearSpawned and set again only by SpawnCooldownButton.
        /// </summary>
        private Button _rightCooldownButton;
        /// <summary>
        /// Holds only legacy InputField components, so a TMP-only spawned field is not added here.
        /// </summary>
        private readonly List<InputField> _spawnedInputs = new List<InputField>();
        /// <summary>
        /// Maps a logical key such as "email" or "logincode" to the spawned GameObject. A second
        /// spawn with the same key overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, GameObject> _spawnedByKey = new Dictionary<string, GameObject>();
        /// <summary>
        /// Previous (flow, step) pairs pushed before entering Register or ForgotNewPassword. GoBack
        /// pops them one at a time.
        /// </summary>
        private readonly Stack<(Flow flow, int step)> _history = new Stack<(Flow, int)>();
        /// <summary>
        /// Carries the email across re-renders. Used to prefill the right-column fields and as a
        /// fallback when a field reads empty or invalid.
        /// </summary>
        private string _cachedEmail = "";
        private string _cachedNick = "";
        /// <summary>
        /// Kept so that resending the registration letter from the link-sent view can reuse the
        /// password typed on the form. That view no longer has a password field.
        /// </summary>
        private string _cachedRegisterPassword = "";
        private string _cachedCode = "";

        /// <summary>
        /// True between Open and Hide. Update does nothing but return while it is false.
        /// </summary>
        public bool IsOpen => _open;
        /// <summary>
        /// Requires the three fixed left controls, at least one of the two input prefabs, both
        /// button prefabs and both containers. Title texts and highlight images are optional, since
        /// every use of them is null-checked.
        /// </summary>
        public bool IsReady =>
            fixedEmailInput != null
            && fixedSendCodeButton != null
            && fixedCodeInput != null
            && (inputFieldPrefab != null || tmpInputFieldPrefab != null)
            && continueButtonPrefab != null
            && backButtonPrefab != null
            && inputsContainer != null
            && buttonsContainer != null;

        /// <summary>
        /// Listeners are attached once here, not in Open, so reopening the panel never adds
        /// duplicate handlers to the fixed fields.
        /// </summary>
        private void Awake()
        {
            if (fixedSendCodeButton != null)
                fixedSendCodeButton.onClick.AddListener(OnFixedSendCodeClicked);
            if (fixedCodeInput != null)
                fixedCodeInput.onValueChanged.AddListener(OnFixedCodeChanged);
            BindFixedFieldFocus(fixedEmailInput);
            BindFixedFieldFocus(fixedCodeInput);
            EnsureFixedAlwaysOn();
        }

        /// <summary>
        /// Last whole second shown on cooldown labels. The value -1 forces the next
        /// RefreshCooldownButtons call to relabel even when the second has not changed.
        /// </summary>
        private int _lastCooldownDisplaySecond = -1;

        private void Update()
        {
            // Keeps refreshing for one frame after expiry. With 0.3 s left the stored second is 1;
            // once the time runs out, the display becomes 0, the buttons are re-enabled and the
            // stored value 0 stops further calls.
            if (_open && (Time.unscaledTime < _sendCodeCooldownUntil || _lastCooldownDisplaySecond > 0))
                RefreshCooldownButtons();

            // Back presses are ignored while a request is running, so the flow cannot change
            // underneath a pending response.
            if (!_open || _busy)
                return;

            if (PlayerInputManager.BackPressedThisFrame)
                GoBack();
        }

        /// <summary>
        /// Refuses to open, with a log warning, when IsReady fails, leaving _open false. Otherwise
        /// it shows both containers, wipes all flow state and the fixed code field, and renders the
        /// password login view.
        /// </summary>
        public void Open()
        {
            if (!IsReady)
            {
                Debug.LogWarning("[AuthWizard] IsReady=false — префабы и контейнеры на Old.");
                return;
            }
            _open = true;
            EnsureFixedAlwaysOn();
            if (inputsContainer != null)
                inputsContainer.gameObject.SetActive(true);
            if (buttonsContainer != null)
                buttonsContainer.gameObject.SetActive(true);
            // Reset must come before GoLoginHome. It clears the cached code, nick and password and
            // the PlayerPrefs keys, which GoLoginHome leaves alone.
            ResetFlowState(true);
            GoLoginHome();
        }

        /// <summary>Полное закрытие панели.</summary>
        public void Hide()
        {
            // Hide destroys the spawned right-column children and clears flow state. It leaves the
            // fixed left fields and both containers active.
            _open = false;
            ClearSpawned();
            ResetFlowState(true);
        }

        /// <summary>
        /// Returns every flag to the password-login default and empties the history. It keeps
        /// _cachedEmail so the next render can prefill the email. The fixed code field is cleared
        /// only when clearFixedCode is true; every call in this class passes true.
        /// </summary>
        private void ResetFlowState(bool clearFixedCode)
        {
            _history.Clear();
            _flow = Flow.LoginPassword;
            _step = 0;
            _forgotCodeSent = false;
            _loginCodeSent = false;
            _registerLinkSent = false;
            _loginByCodeUi = false;
            _leftForgotEngaged = false;
            _codeMode = CodeMode.Off;
            _cachedCode = "";
            _cachedNick = "";
            _cachedRegisterPassword = "";
            _busy = false;

            // Also resets _busy. A coroutine still waiting on a response will set it false again
            // when it resumes.
            ClearPending();

            if (clearFixedCode && fixedCodeInput != null)
                SetInputText(fixedCodeInput.gameObject, "");
        }

        /// <summary>
        /// Deletes all five pending-state keys and flushes PlayerPrefs to storage immediately with
        /// Save.
        /// </summary>
        private void ClearPending()
        {
            PlayerPrefs.DeleteKey(PrefsPending);
            PlayerPrefs.DeleteKey(PrefsEmail);
            PlayerPrefs.DeleteKey(PrefsFlow);
            PlayerPrefs.DeleteKey(PrefsStep);
            PlayerPrefs.DeleteKey(PrefsCodeSent);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns to the password form without touching cached values, so the email typed earlier
        /// is prefilled again. Unlike ResetFlowState, it keeps the fixed code field and the
        /// cooldown as they are.
        /// </summary>
        public void GoLoginHome()
        {
            _flow = Flow.LoginPassword;
            _step = 0;
            _codeMode = CodeMode.Off;
            _forgotCodeSent = false;
            _loginCodeSent = false;
            _registerLinkSent = false;
            _loginByCodeUi = false;
            _leftForgotEngaged = false;
            _history.Clear();
            RenderStep();
        }

        /// <summary>
        /// Unwinds one level per press in a fixed priority order. First the login-by-code view,
        /// then the register link-sent view, then a history entry, then any non-home state to home.
        /// Only at home with empty history does it close the panel. Example: Login → Register →
        /// letter sent takes two presses back to login and a third to close.
        /// </summary>
        public void GoBack()
        {
            // Leaving the code view discards the code typed there and the sent flag. The cooldown
            // keeps running, so the right button may still show a countdown.
            if (_loginByCodeUi)
            {
                _loginByCodeUi = false;
                _leftForgotEngaged = false;
                _loginCodeSent = false;
                _cachedCode = "";
                RenderStep();
                return;
            }

            // Returns from the "letter sent" screen to the filled-in registration form. Cached
            // nick and email are reused to prefill it; the password field is spawned empty.
            if (_flow == Flow.Register && _registerLinkSent)
            {
                _registerLinkSent = false;
                RenderStep();
                return;
            }

            if (_history.Count > 0)
            {
                var prev = _history.Pop();
                _flow = prev.flow;
                _step = prev.step;
                RenderStep();
                return;
            }

            // Reached only with empty history, so it covers states entered without PushHistory,
            // such as a SendRegisterLinkRoutine that forced _flow to Register.
            if (_flow != Flow.LoginPassword || _step != 0)
            {
                GoLoginHome();
                return;
            }

            // The panel is hidden first; the callback is invoked afterwards.
            Hide();
            onCloseToSignInView?.Invoke();
        }

        /// <summary>
        /// Must be called before _flow changes, because it records the state being left.
        /// </summary>
        private void PushHistory()
        {
            _history.Push((_flow, _step));
        }

        /// <summary>
        /// Runs on every render, so the fixed left controls can never be left hidden by a view
        /// change. It also re-applies the six-digit numeric restriction and placeholders, and
        /// refreshes the send button's cooldown label.
        /// </summary>
        private void EnsureFixedAlwaysOn()
        {
            if (fixedEmailInput != null)
            {
                if (!fixedEmailInput.gameObject.activeSelf)
                    fixedEmailInput.gameObject.SetActive(true);
                SetPlaceholder(fixedEmailInput.gameObject, "email@example.ru");
            }
            if (fixedSendCodeButton != null)
            {
                if (!fixedSendCodeButton.gameObject.activeSelf)
                    fixedSendCodeButton.gameObject.SetActive(true);
                RefreshSendCodeButtonCooldown();
            }
            if (fixedCodeInput != null)
            {
                if (!fixedCodeInput.gameObject.activeSelf)
                    fixedCodeInput.gameObject.SetActive(true);
                // Limits the field to six characters and integer content. OnFixedCodeChanged
                // additionally strips any non-digit that gets through.
                fixedCodeInput.characterLimit = 6;
                fixedCodeInput.contentType = InputField.ContentType.IntegerNumber;
                SetPlaceholder(fixedCodeInput.gameObject, "Введите код из письма...");
            }
        }

        /// <summary>
        /// Single rebuild point for the right column. ClearSpawned first, then the fixed fields,
        /// then the flow view, then the highlight colours. Every state change in this class that
        /// alters the right column goes through here.
        /// </summary>
        private void RenderStep()
        {
            ClearSpawned();
            EnsureFixedAlwaysOn();

            // ForgotNewPassword is drawn inline. Its confirm button runs ForgotResetRoutine, which
            // still reads the email and code from the fixed left fields.
            switch (_flow)
            {
                case Flow.LoginPassword:
                    RenderLoginStep();
                    break;
                case Flow.Register:
                    RenderRegisterStep();
                    break;
                case Flow.ForgotNewPassword:
                    SetTitle("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Укажите новый пароль дважды");
                    SpawnInput("newpass", "Новый пароль...", "", true);
                    SpawnInput("confirmpass", "Повторите пароль...", "", true);
                    SpawnButton("СОХРАНИТЬ И ВОЙТИ", () => StartCoroutine(ForgotResetRoutine()));
                    SpawnNavBack(true);
                    _codeMode = CodeMode.Off;
                    break;
            }

            // Runs after the flow view because RenderLoginStep and RenderRegisterStep call
            // EngageRightLogin. That clears _leftForgotEngaged before the colours are applied.
            SyncStepHighlights();
        }

        /// <summary>
        /// Draws one of two right-column layouts. The code-entry layout needs both _loginByCodeUi
        /// and _loginCodeSent; any other combination falls back to the password form.
        /// </summary>
        private void RenderLoginStep()
        {
            // Whitespace-only cached input is shown as empty rather than as blanks.
            var fixedEmail = string.IsNullOrWhiteSpace(_cachedEmail) ? "" : _cachedEmail;

            // In the code view the email is prefilled only when the cached value passes
            // IsValidEmail. A cached nickname from a password attempt is therefore not shown here.
            if (_loginByCodeUi && _loginCodeSent)
            {
                SetTitle("ВХОД ПО КОДУ", "Письмо может попасть в «Спам» — отметьте «Не спам». Введите код и нажмите ВОЙТИ");
                SpawnInput("email", "email@example.ru", IsValidEmail(fixedEmail) ? fixedEmail : "", false);
                SpawnInput("logincode", "Введите код из письма...", "", false);
                SpawnButton("ВОЙТИ", () => StartCoroutine(VerifyLoginCodeFromRightRoutine()));
                // While the shared cooldown runs, a disabled countdown button replaces the resend
                // or login-by-code button. It enables itself when the time is up.
                if (CanSendCodeNowSilent())
                    SpawnExtraButton("ОТПРАВИТЬ КОД СНОВА", OnLoginByCodeClicked);
                else
                    SpawnCooldownButton();
                EngageRightLogin();
                return;
            }

            SetTitle("ВХОД", "Почта или никнейм и пароль");
            SpawnInput("email", "Почта или никнейм", fixedEmail, false);
            SpawnInput("password", "Введите пароль...", "", true);
            SpawnButton("ВОЙТИ", () => StartCoroutine(LoginPasswordRoutine()));
            if (CanSendCodeNowSilent())
                SpawnExtraButton("ВОЙТИ ПО КОДУ", OnLoginByCodeClicked);
            else
                SpawnCooldownButton();
            SpawnExtraButton("РЕГИСТРАЦИЯ", OnRegisterClicked);
            EngageRightLogin();
        }

        /// <summary>
        /// Pushes the login state so GoBack returns to it. It also clears the link-sent flag so the
        /// form, not the confirmation, is shown.
        /// </summary>
        private void OnRegisterClicked()
        {
            PushHistory();
            _flow = Flow.Register;
            _step = 0;
            _registerLinkSent = false;
            _leftForgotEngaged = false;
            RenderStep();
        }

        /// <summary>
        /// Shows either the registration form or, once the server accepted the request, a
        /// confirmation. The confirmation offers resend, a login button and back. The email is
        /// prefilled only when the cached value passes IsValidEmail.
        /// </summary>
        private void RenderRegisterStep()
        {
            var fixedEmail = IsValidEmail(_cachedEmail) ? _cachedEmail : "";
            var nickPref = string.IsNullOrEmpty(_cachedNick) ? "" : _cachedNick;

            // This view spawns no nick, email or password inputs, so SendRegisterLinkRoutine falls
            // back to the cached values for a resend.
            if (_registerLinkSent)
            {
                SetTitle(
                    "ПИСЬМО ОТПРАВЛЕНО",
                    "Проверьте почту и папку «Спам». Если письмо там — нажмите «Не спам».\nПерейдите по ссылке в письме, затем войдите в игру с вашим паролем.");
                if (CanSendCodeNowSilent())
                    SpawnExtraButton("ОТПРАВИТЬ КОД СНОВА", () => StartCoroutine(SendRegisterLinkRoutine()));
                else
                    SpawnCooldownButton();
                SpawnButton("ВОЙТИ", GoLoginHome);
                SpawnNavBack(true);
                EngageRightLogin();
                return;
            }

            SetTitle("РЕГИСТРАЦИЯ", "Письмо может попасть в «Спам» — отметьте «Не спам».");
            SpawnInput("nick", "Укажите никнейм...", nickPref, false);
            SpawnInput("email", "email@example.ru", fixedEmail, false);
            SpawnInput("password", "Введите пароль...", "", true);
            SpawnButton("ОТПРАВИТЬ КОД", () => StartCoroutine(SendRegisterLinkRoutine()));
            SpawnNavBack(true);
            EngageRightLogin();
        }

        /// <summary>
        /// Creates the right-column countdown button with no handler, so SpawnExtraButtonReturn
        /// leaves it non-interactable. The click listener is added separately and only matters
        /// after RefreshCooldownButtons enables it. Example: 42.3 s left shows "ПОДОЖДИТЕ 43".
        /// </summary>
        private void SpawnCooldownButton()
        {
            var sec = Mathf.Max(0f, _sendCodeCooldownUntil - Time.unscaledTime);
            _rightCooldownButton = null;
            var btn = SpawnExtraButtonReturn($"ПОДОЖДИТЕ {Mathf.CeilToInt(sec)}", null);
            // The button stays non-interactable until RefreshCooldownButtons enables it at expiry.
            if (btn != null)
                btn.onClick.AddListener(() =>
                {
                    // The action is chosen at click time from the current state: resend the
                    // registration letter in the link-sent view, otherwise request a login code.
                    if (_flow == Flow.Register && _registerLinkSent)
                        StartCoroutine(SendRegisterLinkRoutine());
                    else
                        OnLoginByCodeClicked();
                });
            _rightCooldownButton = btn;
            // Forces the next refresh to relabel this new button even if the displayed second has
            // not changed.
            _lastCooldownDisplaySecond = -1;
        }

        /// <summary>
        /// Any value change on the fixed field, and selecting its TMP field when one exists, moves
        /// the highlight to the left recovery side.
        /// </summary>
        private void BindFixedFieldFocus(InputField field)
        {
            if (field == null) return;
            field.onValueChanged.AddListener(_ => EngageLeftForgot());
            var tmp = field.GetComponent<TMP_InputField>() ?? field.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null)
                tmp.onSelect.AddListener(_ => EngageLeftForgot());
        }

        /// <summary>
        /// Only recolours the highlights; the right column is not rebuilt, so its fields keep their
        /// contents.
        /// </summary>
        private void EngageLeftForgot()
        {
            _leftForgotEngaged = true;
            SyncStepHighlights();
        }

        /// <summary>
        /// The highlight moves left even when the cooldown then blocks the send. The cooldown check
        /// shows a countdown error in that case.
        /// </summary>
        private void OnFixedSendCodeClicked()
        {
            EngageLeftForgot();
            if (!CanSendCodeNow("ВОССТАНОВЛЕНИЕ ПАРОЛЯ"))
                return;
            StartCoroutine(SendForgotCodeRoutine());
        }

        /// <summary>
        /// The cooldown is checked before the email. The email comes from the right-column "email"
        /// field, and the field value is cached before the request starts.
        /// </summary>
        private void OnLoginByCodeClicked()
        {
            if (!CanSendCodeNow("ВХОД ПО КОДУ"))
                return;
            var email = GetSpawned("email");
            if (!IsValidEmail(email))
            {
                ShowError("ВХОД ПО КОДУ", "Сначала укажите почту в поле справа");
                return;
            }
            _cachedEmail = email;
            StartCoroutine(SendLoginCodeRoutine());
        }

        /// <summary>
        /// Same test as CanSendCodeNow but without showing an error. Used while rendering to choose
        /// between an active button and a countdown.
        /// </summary>
        private bool CanSendCodeNowSilent()
        {
            return _sendCodeCooldownUntil - Time.unscaledTime <= 0;
        }

        /// <summary>
        /// Returns true once the stored time has passed. Otherwise it shows the remaining whole
        /// seconds rounded up; 0.2 s left shows 1.
        /// </summary>
        private bool CanSendCodeNow(string title)
        {
            var left = _sendCodeCooldownUntil - Time.unscaledTime;
            if (left <= 0)
                return true;
            ShowError(title, $"Подождите {Mathf.CeilToInt(left)} сек. перед повторной отправкой");
            return false;
        }

        /// <summary>
        /// Starts the shared 60-second window and updates both the fixed and right-column buttons
        /// at once.
        /// </summary>
        private void StartSendCodeCooldown()
        {
            _sendCodeCooldownUntil = Time.unscaledTime + SendCodeCooldownSec;
            _lastCooldownDisplaySecond = -1;
            RefreshCooldownButtons();
        }

        /// <summary>
        /// Relabels at most once per displayed second. The fixed send button reads "ОТПРАВИТЬ
        /// СНОВА" after a recovery code was sent. The right cooldown button's label depends on
        /// whether the login-code view or the register link-sent view is showing.
        /// </summary>
        private void RefreshCooldownButtons()
        {
            var left = _sendCodeCooldownUntil - Time.unscaledTime;
            var secDisplay = Mathf.CeilToInt(Mathf.Max(0f, left));
            // Frame-rate guard: Update calls this every frame during the cooldown, but the labels
            // change only when the rounded second changes.
            if (secDisplay == _lastCooldownDisplaySecond)
                return;
            _lastCooldownDisplaySecond = secDisplay;

            if (fixedSendCodeButton != null)
            {
                if (left > 0f)
                {
                    fixedSendCodeButton.interactable = false;
                    SetButtonLabel(fixedSendCodeButton, $"ПОДОЖДИТЕ {Mathf.CeilToInt(left)}");
                }
                else
                {
                    fixedSendCodeButton.interactable = true;
                    SetButtonLabel(fixedSendCodeButton, _forgotCodeSent ? "ОТПРАВИТЬ СНОВА" : "ОТПРАВИТЬ КОД");
                }
            }

            if (_rightCooldownButton != null)
            {
                if (left > 0f)
                {
                    _rightCooldownButton.interactable = false;
                    SetButtonLabel(_rightCooldownButton, $"ПОДОЖДИТЕ {Mathf.CeilToInt(left)}");
                }
                else
                {
                    _rightCooldownButton.interactable = true;
                    var label = _loginByCodeUi && _loginCodeSent
                        ? "ОТПРАВИТЬ КОД СНОВА"
                        : _flow == Flow.Register && _registerLinkSent
                            ? "ОТПРАВИТЬ КОД СНОВА"
                            : "ВОЙТИ ПО КОДУ";
                    SetButtonLabel(_rightCooldownButton, label);
                }
            }
        }

        /// <summary>
        /// Called by EnsureFixedAlwaysOn; it simply delegates to RefreshCooldownButtons.
        /// </summary>
        private void RefreshSendCodeButtonCooldown()
        {
            RefreshCooldownButtons();
        }

        /// <summary>
        /// Reads the fixed code field and keeps only the digits, so "12 34 56" becomes "123456". It
        /// falls back to _cachedCode only when the field is missing or has no digits.
        /// </summary>
        private string GetFixedCodeDigits()
        {
            if (fixedCodeInput != null)
            {
                var v = OnlyDigits(ReadInputText(fixedCodeInput.gameObject));
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return _cachedCode ?? "";
        }

        /// <summary>
        /// Returns false for a missing handler, an empty or whitespace body, or text JObject.Parse
        /// rejects, including a top-level JSON array. The exception is swallowed and jo stays null.
        /// </summary>
        private static bool TryParseServerJson(UnityWebRequest www, out JObject jo)
        {
            jo = null;
            var text = www.downloadHandler?.text;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            try
            {
                jo = JObject.Parse(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ShowNetworkOrServerError(UnityWebRequest www, string fallbackTitle, string context)
        {
            if (TryParseServerJson(www, out var err) && err["message"] != null)
            {
                var serverNotice = NoticeManager.Resolve();
                if (serverNotice == null)
                    return;
                serverNotice.FastError(
                    fallbackTitle,
                    new NoticeManager.Args.ArgsButton
                    {
                        but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Neutral
                    },
                    err["message"]?.ToString() ?? "Ошибка",
                    "");
                return;
            }

            // Example: an empty error string with response code 502 gives "HTTP 502". With neither
            // an error nor a code, the dialog falls back to "Нет соединения с сервером".
            var detail = www.error;
            if (string.IsNullOrEmpty(detail) && www.responseCode > 0)
                detail = $"HTTP {www.responseCode}";
            Debug.LogWarning($"[AuthWizard] {context}: {detail}\n{www.downloadHandler?.text}");
            var networkNotice = NoticeManager.Resolve();
            if (networkNotice == null)
                return;
            networkNotice.FastError(
                "ОШИБКА СЕТИ",
                new NoticeManager.Args.ArgsButton
                {
                    but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Neutral
                },
                string.IsNullOrEmpty(detail) ? "Нет соединения с сервером" : detail,
                "");
        }

        /// <summary>
        /// Enforces digits-only input by rewriting the field and returning. Setting the text raises
        /// this callback again with the cleaned value, which then takes the normal path. Example:
        /// "12a4" becomes "124" and is re-handled as "124".
        /// </summary>
        private void OnFixedCodeChanged(string value)
        {
            if (fixedCodeInput == null)
                return;
            var digits = OnlyDigits(value);
            if (digits != value)
            {
                fixedCodeInput.text = digits;
                return;
            }
            // Fewer than six digits does nothing. Exactly six digits are cached, and in recovery
            // mode after a code was sent, verification starts automatically.
            if (digits.Length < 6)
                return;

            _cachedCode = digits;
            if (_codeMode == CodeMode.ForgotAdvance && _forgotCodeSent)
                StartCoroutine(VerifyForgotCodeRoutine());
        }

        /// <summary>
        /// Moves to the new-password view with the email and code read from the fixed fields. The
        /// current state is pushed so GoBack can return to it.
        /// </summary>
        private void AdvanceForgotToPassword()
        {
            _cachedEmail = GetFixedEmail();
            _cachedCode = GetFixedCodeDigits();
            PushHistory();
            _flow = Flow.ForgotNewPassword;
            _step = 0;
            _codeMode = CodeMode.Off;
            RenderStep();
        }

        /// <summary>
        /// Verifies the recovery code without a button press. On an "ok" status it advances to the
        /// new-password view; on any other status it shows the server message and clears the code.
        /// The busy and length checks run before the email check, so a short code exits silently.
        /// </summary>
        private IEnumerator VerifyForgotCodeRoutine()
        {
            _cachedCode = GetFixedCodeDigits();

            if (_busy)
                yield break;
            if (_cachedCode.Length != 6)
                yield break;

            _cachedEmail = GetFixedEmail();
            if (!IsValidEmail(_cachedEmail))
            {
                ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Укажите почту слева");
                yield break;
            }

            _busy = true;
            var form = new WWWForm();
            form.AddField("email", _cachedEmail);
            form.AddField("code", _cachedCode);
            using (var www = UnityWebRequest.Post(BaseUrl + "forgot_password_verify.php", form))
            {
                yield return www.SendWebRequest();
                _busy = false;
                // A failed request whose body still parses as JSON continues to the status check,
                // so the server's own rejection message is shown instead of a generic network
                // error.
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "forgot_password_verify");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Пустой ответ сервера");
                    yield break;
                }
                var status = jo["status"]?.ToString() ?? "";
                if (status == "ok")
                {
                    AdvanceForgotToPassword();
                }
                else
                {
                    // Clearing the fixed field raises OnFixedCodeChanged with an empty value,
                    // which returns early because it has fewer than six digits.
                    ShowError("НЕВЕРНЫЙ КОД", jo["message"]?.ToString() ?? "Проверьте код из письма");
                    if (fixedCodeInput != null)
                        SetInputText(fixedCodeInput.gameObject, "");
                    _cachedCode = "";
                }
            }
        }

        /// <summary>
        /// Destroys every child of both containers, not only the ones recorded in the maps.
        /// Children are removed by index from last to first, and the cooldown button reference is
        /// dropped.
        /// </summary>
        private void ClearSpawned()
        {
            _spawnedInputs.Clear();
            _spawnedByKey.Clear();
            _rightCooldownButton = null;
            if (inputsContainer != null)
                for (int i = inputsContainer.childCount - 1; i >= 0; i--)
                    Destroy(inputsContainer.GetChild(i).gameObject);
            if (buttonsContainer != null)
                for (int i = buttonsContainer.childCount - 1; i >= 0; i--)
                    Destroy(buttonsContainer.GetChild(i).gameObject);
        }

        /// <summary>
        /// Instantiates one right-column input under the key. The TMP prefab wins when both prefabs
        /// are set, and the same object is also checked for the other field type. The returned
        /// InputField is null for a TMP-only prefab, while the GameObject is still registered under
        /// the key.
        /// </summary>
        private InputField SpawnInput(string key, string placeholder, string value = "", bool password = false)
        {
            if (inputsContainer == null)
                return null;
            inputsContainer.gameObject.SetActive(true);

            GameObject go;
            InputField inputField = null;
            TMP_InputField tmpField = null;

            // Returns null without spawning when neither prefab is assigned, so GetSpawned later
            // reads "" for that key.
            if (tmpInputFieldPrefab != null)
            {
                tmpField = Instantiate(tmpInputFieldPrefab, inputsContainer);
                go = tmpField.gameObject;
                inputField = go.GetComponent<InputField>();
            }
            else if (inputFieldPrefab != null)
            {
                inputField = Instantiate(inputFieldPrefab, inputsContainer);
                go = inputField.gameObject;
                tmpField = go.GetComponent<TMP_InputField>();
            }
            else
            {
                return null;
            }

            go.SetActive(true);
            go.name = "input_" + key;
            SetInputText(go, value ?? "");
            SetInputPlaceholder(go, placeholder);

            if (tmpField != null)
            {
                tmpField.contentType = password ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
                // "logincode" and "regcode" get a six-digit numeric restriction. This overrides
                // the password or standard content type set just above.
                if (key == "logincode" || key == "regcode")
                {
                    tmpField.characterLimit = 6;
                    tmpField.contentType = TMP_InputField.ContentType.IntegerNumber;
                }
            }
            if (inputField != null)
            {
                inputField.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
                if (key == "logincode" || key == "regcode")
                {
                    inputField.characterLimit = 6;
                    inputField.contentType = InputField.ContentType.IntegerNumber;
                }
            }

            if (inputField != null)
                _spawnedInputs.Add(inputField);
            _spawnedByKey[key] = go;
            return inputField;
        }

        /// <summary>
        /// Adds the back button only when show is true and the prefab and container exist. Every
        /// call in this class passes true.
        /// </summary>
        private void SpawnNavBack(bool show)
        {
            if (!show || backButtonPrefab == null || buttonsContainer == null)
                return;
            buttonsContainer.gameObject.SetActive(true);
            var btn = Instantiate(backButtonPrefab, buttonsContainer);
            btn.gameObject.SetActive(true);
            SetButtonLabel(btn, "НАЗАД");
            btn.onClick.AddListener(GoBack);
        }

        /// <summary>
        /// The handler is wrapped so a null onClick makes a clickable button that does nothing.
        /// </summary>
        private Button SpawnButton(string label, System.Action onClick)
        {
            if (continueButtonPrefab == null || buttonsContainer == null)
                return null;
            buttonsContainer.gameObject.SetActive(true);
            var btn = Instantiate(continueButtonPrefab, buttonsContainer);
            btn.gameObject.SetActive(true);
            SetButtonLabel(btn, label);
            btn.onClick.AddListener(() => onClick?.Invoke());
            return btn;
        }

        private void SpawnExtraButton(string label, System.Action onClick)
        {
            SpawnExtraButtonReturn(label, onClick);
        }

        /// <summary>
        /// Same prefab as the main button, recoloured dark grey to mark it as secondary. With a
        /// null handler it is spawned disabled, which SpawnCooldownButton relies on.
        /// </summary>
        private Button SpawnExtraButtonReturn(string label, System.Action onClick)
        {
            if (continueButtonPrefab == null || buttonsContainer == null)
                return null;
            buttonsContainer.gameObject.SetActive(true);
            var btn = Instantiate(continueButtonPrefab, buttonsContainer);
            btn.gameObject.SetActive(true);
            SetButtonLabel(btn, label);
            var img = btn.GetComponent<Image>();
            if (img != null) img.color = new Color(0.22f, 0.22f, 0.22f, 1);
            btn.interactable = onClick != null;
            if (onClick != null)
                btn.onClick.AddListener(() => onClick());
            return btn;
        }

        /// <summary>
        /// Reads a spawned field by key, trimmed. If the key is not recorded or its object is gone,
        /// it falls back to scanning the container by name, and returns "" when nothing matches.
        /// </summary>
        private string GetSpawned(string key)
        {
            if (_spawnedByKey.TryGetValue(key, out var go) && go != null)
                return ReadInputText(go);
            var scanned = ScanInputsContainer(key);
            if (!string.IsNullOrEmpty(scanned))
                return scanned;
            return "";
        }

        /// <summary>
        /// TMP fields are checked before legacy fields, and the first match wins. A name matches if
        /// it equals "input_&lt;key&gt;" or ends with the key, case-insensitively, so key "email"
        /// also matches a child named "Email".
        /// </summary>
        private string ScanInputsContainer(string key)
        {
            if (inputsContainer == null)
                return "";
            var childName = "input_" + key;
            var tmpFields = inputsContainer.GetComponentsInChildren<TMP_InputField>(true);
            foreach (var field in tmpFields)
            {
                if (field == null) continue;
                if (field.name == childName || field.name.EndsWith(key, System.StringComparison.OrdinalIgnoreCase))
                    return ReadInputText(field.gameObject);
            }
            var uiFields = inputsContainer.GetComponentsInChildren<InputField>(true);
            foreach (var field in uiFields)
            {
                if (field == null) continue;
                if (field.name == childName || field.name.EndsWith(key, System.StringComparison.OrdinalIgnoreCase))
                    return ReadInputText(field.gameObject);
            }
            return "";
        }

        /// <summary>
        /// Writes a diagnostic log of the right-column fields. Values of keys containing "pass" are
        /// printed as "***", and the password is reported only by length.
        /// </summary>
        private void LogFieldState(string context)
        {
            var email = GetSpawned("email");
            var pass = GetSpawned("password");
            var sb = new StringBuilder();
            sb.AppendLine("[AuthWizard] " + context);
            sb.AppendLine($"  email='{email}' valid={IsValidEmail(email)} passLen={pass?.Length ?? 0}");
            sb.AppendLine($"  spawnedKeys=[{string.Join(", ", _spawnedByKey.Keys)}] containerChildren={inputsContainer?.childCount ?? 0}");
            foreach (var kv in _spawnedByKey)
            {
                if (kv.Value == null) continue;
                var shownText = kv.Key.Contains("pass") ? "***" : ReadInputText(kv.Value);
                sb.AppendLine($"  [{kv.Key}] name={kv.Value.name} text='{shownText}' active={kv.Value.activeInHierarchy}");
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// When the fixed field is assigned its text is returned even if empty; _cachedEmail is
        /// used only when the field itself is missing.
        /// </summary>
        private string GetFixedEmail()
        {
            if (fixedEmailInput != null)
                return ReadInputText(fixedEmailInput.gameObject);
            return _cachedEmail ?? "";
        }

        /// <summary>
        /// Looks for a TMP field on the object, then in its children, then a legacy field on the
        /// object, then in children. It returns the text with leading and trailing whitespace
        /// removed, so " abc " reads as "abc", including in password fields.
        /// </summary>
        private static string ReadInputText(GameObject go)
        {
            if (go == null)
                return "";
            var tmp = go.GetComponent<TMP_InputField>();
            if (tmp != null)
            {
                tmp.ForceLabelUpdate();
                return (tmp.text ?? "").Trim();
            }
            tmp = go.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null)
            {
                tmp.ForceLabelUpdate();
                return (tmp.text ?? "").Trim();
            }
            var ui = go.GetComponent<InputField>();
            if (ui != null)
                return (ui.text ?? "").Trim();
            ui = go.GetComponentInChildren<InputField>(true);
            if (ui != null)
                return (ui.text ?? "").Trim();
            return "";
        }

        /// <summary>
        /// Writes to the first TMP field found on the object or its children. A legacy field is
        /// used only when no TMP field exists.
        /// </summary>
        private static void SetInputText(GameObject go, string value)
        {
            if (go == null)
                return;
            var tmp = go.GetComponent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null)
            {
                tmp.text = value ?? "";
                return;
            }
            var ui = go.GetComponent<InputField>() ?? go.GetComponentInChildren<InputField>(true);
            if (ui != null)
                ui.text = value ?? "";
        }

        /// <summary>
        /// A TMP field's placeholder may be a TMP_Text or a legacy Text, so both are handled. When
        /// a TMP field is found, its placeholder is the only one set.
        /// </summary>
        private static void SetInputPlaceholder(GameObject go, string ph)
        {
            if (go == null)
                return;
            var tmp = go.GetComponent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null && tmp.placeholder != null)
            {
                if (tmp.placeholder is TMP_Text tmpText)
                    tmpText.text = ph;
                else if (tmp.placeholder is Text uiText)
                    uiText.text = ph;
                return;
            }
            var ui = go.GetComponent<InputField>() ?? go.GetComponentInChildren<InputField>(true);
            if (ui?.placeholder is Text txt)
                txt.text = ph;
        }

        /// <summary>
        /// Called by every right-column render, so drawing the right column always returns the
        /// highlight to the right unless a recovery state keeps the left side active.
        /// </summary>
        private void EngageRightLogin()
        {
            _leftForgotEngaged = false;
            SyncStepHighlights();
        }

        /// <summary>
        /// Left step 3 is the new-password view, step 2 means a recovery code was sent, and step 1
        /// is entering the email.
        /// </summary>
        private int GetForgotLeftStep()
        {
            if (_flow == Flow.ForgotNewPassword)
                return 3;
            if (_forgotCodeSent)
                return 2;
            return 1;
        }

        /// <summary>
        /// The left side stays highlighted after the user clicks back into the right column if a
        /// recovery code was sent or recovery mode is on, because those flags remain set.
        /// </summary>
        private bool IsLeftForgotActive()
        {
            return _leftForgotEngaged
                || _forgotCodeSent
                || _flow == Flow.ForgotNewPassword
                || _codeMode == CodeMode.ForgotAdvance;
        }

        /// <summary>
        /// Every Flow value except ForgotNewPassword counts as right-side.
        /// </summary>
        private bool IsRightLoginActive()
        {
            return _flow == Flow.LoginPassword || _flow == Flow.Register;
        }

        /// <summary>
        /// Exactly one of the two sides is highlighted. Example: in the login flow after a recovery
        /// code was sent, the left side is active. The right block is dimmed, left step 2 gets
        /// highlightTint, and steps 1 and 3 go transparent.
        /// </summary>
        private void SyncStepHighlights()
        {
            var leftActive = IsLeftForgotActive();
            if (IsRightLoginActive() && !leftActive)
            {
                ApplyHighlight(rightLoginHighlight, true);
                ApplyHighlight(leftStep1Highlight, false, true);
                ApplyHighlight(leftStep2Highlight, false, true);
                ApplyHighlight(leftStep3Highlight, false, true);
                return;
            }

            ApplyHighlight(rightLoginHighlight, false, true);
            var leftStep = GetForgotLeftStep();
            ApplyHighlight(leftStep1Highlight, leftStep == 1);
            ApplyHighlight(leftStep2Highlight, leftStep == 2);
            ApplyHighlight(leftStep3Highlight, leftStep == 3);
        }

        /// <summary>
        /// Active wins over dim; an image that is neither gets the transparent idle tint. A missing
        /// image is skipped.
        /// </summary>
        private void ApplyHighlight(Image img, bool active, bool dim = false)
        {
            if (img == null) return;
            if (active) img.color = highlightTint;
            else if (dim) img.color = dimTint;
            else img.color = idleTint;
        }

        private void SetTitle(string t, string s)
        {
            if (titleText != null) titleText.text = t;
            if (subtitleText != null) subtitleText.text = s;
        }

        private static void SetPlaceholder(InputField field, string ph)
        {
            if (field != null)
                SetInputPlaceholder(field.gameObject, ph);
        }

        private static void SetPlaceholder(GameObject go, string ph)
        {
            SetInputPlaceholder(go, ph);
        }

        /// <summary>
        /// A TMP_Text anywhere under the button takes priority over a legacy Text.
        /// </summary>
        private static void SetButtonLabel(Button btn, string text)
        {
            if (btn == null) return;
            var tmp = btn.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) { tmp.text = text; return; }
            var uiText = btn.GetComponentInChildren<Text>(true);
            if (uiText != null) uiText.text = text;
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only 0–9. Null or empty input
        /// returns "".
        /// </summary>
        private static string OnlyDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (var c in s)
                if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static bool IsValidEmail(string e)
        {
            if (string.IsNullOrWhiteSpace(e)) return false;
            int at = e.IndexOf('@');
            return at > 0 && at < e.Length - 1 && e.Contains(".");
        }

        /// <summary>
        /// Also used for success notices such as "КОД ОТПРАВЛЕН". Without a NoticeManager the
        /// message only goes to the warning log.
        /// </summary>
        private void ShowError(string title, string msg)
        {
            var passManager = NoticeManager.Resolve();
            if (passManager == null)
            {
                Debug.LogWarning($"[AuthWizard] {title}: {msg}");
                return;
            }
            passManager.FastError(
                title,
                new NoticeManager.Args.ArgsButton
                {
                    but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree
                },
                msg,
                "");
        }

        /// <summary>
        /// Parses the plain-text body of the password login endpoint, not JSON. Checks run in order
        /// by substring, and unknown text is shown to the user as it came.
        /// </summary>
        private void ParseLoginResponse(string r)
        {
            if (string.IsNullOrEmpty(r))
            {
                ShowError("ВХОД", "Пустой ответ сервера");
                return;
            }
            // Success text carries the user id and token after colons; ParseLegacyLogin extracts
            // them.
            if (r.Contains("Login successful"))
            {
                ParseLegacyLogin(r);
                return;
            }
            if (r.Contains("Invalid password"))
            {
                ShowError("ВХОД", "Неверный пароль");
                return;
            }
            if (r.Contains("No user found"))
            {
                ShowError("ВХОД", "Учётная запись не найдена");
                return;
            }
            if (r.Contains("Not an email"))
            {
                ShowError("ВХОД", "Это не email — введите почту или зарегистрированный ник");
                return;
            }
            if (r.Contains("Missing credentials"))
            {
                ShowError("ВХОД", "Укажите логин и пароль");
                return;
            }
            ShowError("ВХОД", r);
        }

        /// <summary>
        /// Accepts an email or a nickname in the same field, so only emptiness is checked, not the
        /// email format. The trimmed value is cached even if login fails.
        /// </summary>
        private IEnumerator LoginPasswordRoutine()
        {
            if (_busy)
                yield break;

            var email = GetSpawned("email");
            var pass = GetSpawned("password");
            // Logged before validation, so empty-field attempts also appear in the log.
            LogFieldState("LoginPasswordRoutine");

            if (string.IsNullOrWhiteSpace(email))
            {
                ShowError("ВХОД", "Укажите почту или никнейм");
                yield break;
            }
            if (string.IsNullOrEmpty(pass))
            {
                ShowError("ВХОД", "Укажите пароль");
                yield break;
            }

            email = email.Trim();
            _cachedEmail = email;
            _busy = true;
            var url = BaseUrl + "login.php";
            // The same value is sent under both "email" and "identifier". The device model falls
            // back to "unknown" when null.
            var fields = new Dictionary<string, string>
            {
                { "email", email },
                { "identifier", email },
                { "password", pass },
                { "device_name", SystemInfo.deviceModel ?? "unknown" }
            };
            using (var www = PostUrlEncoded(url, fields))
            {
                yield return www.SendWebRequest();
                _busy = false;
                string response = www.downloadHandler?.text ?? "";
                Debug.Log($"[AuthWizard] login.php HTTP {www.responseCode} bodyLen={response.Length} err='{www.error}'");
                // A non-success HTTP result with a body is still parsed as a login reply, so
                // server text such as "Invalid password" reaches the user. Only an empty body
                // shows the network error.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    if (!string.IsNullOrEmpty(response))
                    {
                        ParseLoginResponse(response);
                        yield break;
                    }
                    ShowNetworkOrServerError(www, "ВХОД", "login");
                    yield break;
                }
                ParseLoginResponse(response);
            }
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body by hand. Each key and value is escaped
        /// with EscapeURL and pairs are joined with '&amp;', so "a&amp;b" is sent as "a%26b". Null
        /// values become empty strings. The caller disposes the returned request.
        /// </summary>
        private static UnityWebRequest PostUrlEncoded(string url, Dictionary<string, string> fields)
        {
            var sb = new StringBuilder();
            bool first = true;
            foreach (var kv in fields)
            {
                if (!first) sb.Append('&');
                first = false;
                sb.Append(UnityWebRequest.EscapeURL(kv.Key));
                sb.Append('=');
                sb.Append(UnityWebRequest.EscapeURL(kv.Value ?? ""));
            }
            byte[] body = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            var www = new UnityWebRequest(url, "POST");
            www.uploadHandler = new UploadHandlerRaw(body);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded; charset=UTF-8");
            return www;
        }

        /// <summary>
        /// Sends no cooldown check of its own; OnLoginByCodeClicked and the countdown button do
        /// that before starting it. The cached email is replaced by the right-column field only
        /// when the cached value is not a valid email.
        /// </summary>
        private IEnumerator SendLoginCodeRoutine()
        {
            if (_busy)
                yield break;
            if (!IsValidEmail(_cachedEmail))
                _cachedEmail = GetSpawned("email");
            if (!IsValidEmail(_cachedEmail))
            {
                ShowError("ВХОД ПО КОДУ", "Укажите почту в поле справа");
                yield break;
            }
            _busy = true;
            var form = new WWWForm();
            form.AddField("email", _cachedEmail);
            using (var www = UnityWebRequest.Post(BaseUrl + "login_code_request.php", form))
            {
                yield return www.SendWebRequest();
                _busy = false;
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "ОШИБКА", "login_code_request");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("ОШИБКА", "Пустой ответ сервера");
                    yield break;
                }
                // The flags are set before RenderStep so the rebuild draws the code-entry view
                // with a running countdown.
                if ((jo["status"]?.ToString() ?? "") == "ok")
                {
                    _loginCodeSent = true;
                    _loginByCodeUi = true;
                    StartSendCodeCooldown();
                    RenderStep();
                    ShowError("КОД ОТПРАВЛЕН", "Проверьте почту и папку «Спам». Если письмо там — нажмите «Не спам».\n\nВведите 6 цифр в поле справа и нажмите ВОЙТИ");
                }
                else
                    ShowError("ОШИБКА", jo["message"]?.ToString() ?? "Не удалось отправить код");
            }
        }

        /// <summary>
        /// The email comes from the right field, falling back to the cached value when the field is
        /// invalid. The code field is reduced to digits and must be exactly six long.
        /// </summary>
        private IEnumerator VerifyLoginCodeFromRightRoutine()
        {
            if (_busy)
                yield break;
            var email = GetSpawned("email");
            if (!IsValidEmail(email))
                email = _cachedEmail;
            var code = OnlyDigits(GetSpawned("logincode"));
            if (!IsValidEmail(email) || code.Length != 6)
            {
                ShowError("ВХОД ПО КОДУ", "Укажите почту и 6-значный код справа");
                yield break;
            }
            _cachedEmail = email;
            _cachedCode = code;
            _busy = true;
            var form = new WWWForm();
            form.AddField("email", email);
            form.AddField("code", code);
            form.AddField("device_name", SystemInfo.deviceModel);
            using (var www = UnityWebRequest.Post(BaseUrl + "login_code_verify.php", form))
            {
                yield return www.SendWebRequest();
                _busy = false;
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "НЕВЕРНЫЙ КОД", "login_code_verify");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("НЕВЕРНЫЙ КОД", "Пустой ответ сервера");
                    yield break;
                }
                // A missing user_id becomes 0 and a missing token "", and FinishLogin then refuses
                // the session.
                if ((jo["status"]?.ToString() ?? "") == "ok")
                {
                    int uid = jo["user_id"]?.Value<int>() ?? 0;
                    string token = jo["token"]?.ToString() ?? "";
                    FinishLogin(uid, token);
                }
                else
                {
                    ShowError("НЕВЕРНЫЙ КОД", jo["message"]?.ToString() ?? "Проверьте код");
                    if (_spawnedByKey.TryGetValue("logincode", out var f) && f != null)
                        SetInputText(f, "");
                    _cachedCode = "";
                }
            }
        }

        /// <summary>
        /// Reads the email from the fixed left field only. Right-column fields are not consulted.
        /// </summary>
        private IEnumerator SendForgotCodeRoutine()
        {
            if (_busy)
                yield break;
            _cachedEmail = GetFixedEmail();
            if (!IsValidEmail(_cachedEmail))
            {
                ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Укажите почту слева");
                yield break;
            }
            _busy = true;
            var form = new WWWForm();
            form.AddField("email", _cachedEmail);
            using (var www = UnityWebRequest.Post(BaseUrl + "forgot_password_request.php", form))
            {
                yield return www.SendWebRequest();
                _busy = false;
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "forgot_password_request");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Пустой ответ сервера");
                    yield break;
                }
                // Switching to ForgotAdvance makes the sixth typed digit trigger
                // VerifyForgotCodeRoutine automatically. The right column is not rebuilt; only the
                // left controls and highlights change.
                if ((jo["status"]?.ToString() ?? "") == "ok")
                {
                    _forgotCodeSent = true;
                    _codeMode = CodeMode.ForgotAdvance;
                    StartSendCodeCooldown();
                    EnsureFixedAlwaysOn();
                    SyncStepHighlights();
                    ShowError("КОД ОТПРАВЛЕН", "Проверьте почту и папку «Спам». Если письмо там — нажмите «Не спам».\n\nВведите код слева — затем новый пароль");
                }
                else
                    ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", jo["message"]?.ToString() ?? "Ошибка");
            }
        }

        /// <summary>
        /// Used for both the first send and resends. Field values are validated first, then the
        /// shared cooldown, and the values are cached only after both pass.
        /// </summary>
        private IEnumerator SendRegisterLinkRoutine()
        {
            if (_busy)
                yield break;
            var nick = GetSpawned("nick");
            var email = GetSpawned("email");
            var pass = GetSpawned("password");
            // In the link-sent view there are no form fields, so each empty or invalid value is
            // replaced by its cached counterpart. A password shorter than six characters is
            // treated as missing.
            if (_registerLinkSent)
            {
                if (string.IsNullOrEmpty(nick)) nick = _cachedNick;
                if (!IsValidEmail(email)) email = _cachedEmail;
                if (pass.Length < 6) pass = _cachedRegisterPassword;
            }
            if (string.IsNullOrEmpty(nick) || !IsValidEmail(email) || pass.Length < 6)
            {
                ShowError("РЕГИСТРАЦИЯ", "Укажите ник, почту и пароль (от 6 символов)");
                yield break;
            }
            if (!CanSendCodeNow("РЕГИСТРАЦИЯ"))
                yield break;

            _cachedNick = nick;
            _cachedEmail = email;
            _cachedRegisterPassword = pass;
            _busy = true;
            var url = BaseUrl + "register_code_request.php";
            var fields = new Dictionary<string, string>
            {
                { "nickname", nick },
                { "email", email },
                { "password", pass }
            };
            using (var www = PostUrlEncoded(url, fields))
            {
                yield return www.SendWebRequest();
                _busy = false;
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "РЕГИСТРАЦИЯ", "register_code_request");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("РЕГИСТРАЦИЯ", "Пустой ответ сервера");
                    yield break;
                }
                if ((jo["status"]?.ToString() ?? "") == "ok")
                {
                    _registerLinkSent = true;
                    _flow = Flow.Register;
                    StartSendCodeCooldown();
                    RenderStep();
                    ShowError(
                        "ПИСЬМО ОТПРАВЛЕНО",
                        "Проверьте почту и папку «Спам». Если письмо там — нажмите «Не спам».\n\nПерейдите по ссылке в письме, затем войдите в игру с вашим паролем.");
                }
                else
                    ShowError("РЕГИСТРАЦИЯ", jo["message"]?.ToString() ?? "Не удалось отправить письмо");
            }
        }

        private IEnumerator ForgotResetRoutine()
        {
            if (_busy)
                yield break;
            var newP = GetSpawned("newpass");
            var conf = GetSpawned("confirmpass");
            // Example: "abc123" twice passes; "abc12" fails on length, and "abc123" against
            // "abc124" fails on the mismatch.
            if (newP.Length < 6 || newP != conf)
            {
                ShowError("ОШИБКА", "Пароль от 6 символов, поля должны совпадать");
                yield break;
            }
            // The email and code are read from the fixed left fields at submit time, so editing
            // them after verification changes what is sent.
            _cachedEmail = GetFixedEmail();
            _cachedCode = GetFixedCodeDigits();
            if (!IsValidEmail(_cachedEmail) || _cachedCode.Length != 6)
            {
                ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Укажите почту и код из письма слева");
                yield break;
            }
            _busy = true;
            var form = new WWWForm();
            form.AddField("email", _cachedEmail);
            form.AddField("code", _cachedCode);
            form.AddField("new_password", newP);
            form.AddField("device_name", SystemInfo.deviceModel);
            using (var www = UnityWebRequest.Post(BaseUrl + "forgot_password_reset.php", form))
            {
                yield return www.SendWebRequest();
                _busy = false;
                if (www.result != UnityWebRequest.Result.Success && !TryParseServerJson(www, out _))
                {
                    ShowNetworkOrServerError(www, "ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "forgot_password_reset");
                    yield break;
                }
                if (!TryParseServerJson(www, out var jo))
                {
                    ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", "Пустой ответ сервера");
                    yield break;
                }
                if ((jo["status"]?.ToString() ?? "") == "ok")
                {
                    int uid = jo["user_id"]?.Value<int>() ?? 0;
                    string token = jo["token"]?.ToString() ?? "";
                    FinishLogin(uid, token);
                }
                else
                    ShowError("ВОССТАНОВЛЕНИЕ ПАРОЛЯ", jo["message"]?.ToString() ?? "Проверьте код и пароль");
            }
        }

        /// <summary>
        /// Splits on every colon and uses the second segment as the id and the third as the token.
        /// Example: "Login successful:42:abc" gives uid 42 and token "abc". A missing third segment
        /// gives an empty token, which FinishLogin rejects.
        /// </summary>
        private void ParseLegacyLogin(string response)
        {
            // Login successful:{id}:{token}
            var parts = response.Split(':');
            // A non-numeric id shows a generic server-format error instead of logging in.
            if (parts.Length > 1 && int.TryParse(parts[1], out int uid))
            {
                FinishLogin(uid, parts.Length > 2 ? parts[2] : "");
                return;
            }
            ShowError("ВХОД", "Ошибка ответа сервера");
        }

        /// <summary>
        /// Rejects a non-positive user id or an empty token before anything is saved. Otherwise it
        /// stores the session, clears pending state and flags, hides the panel, and then notifies
        /// the listener with the id.
        /// </summary>
        private void FinishLogin(int userId, string token)
        {
            if (userId <= 0 || string.IsNullOrEmpty(token))
            {
                ShowError("ВХОД", "Сервер не выдал сессию");
                return;
            }
            // The session is saved before Hide and the callback, so a listener can already read
            // it.
            SessionManager.SaveSession(userId, token, "manual", "");
            ClearPending();
            _forgotCodeSent = false;
            _loginCodeSent = false;
            _registerLinkSent = false;
            _loginByCodeUi = false;
            _leftForgotEngaged = false;
            // Hide resets flow state again and destroys the right-column children before
            // onLoginSuccess runs.
            Hide();
            onLoginSuccess?.Invoke(userId);
        }

        /// <summary>
        /// Public so callers can see the flow type. Only ForgotNewPassword moves the highlight to
        /// the left side by itself.
        /// </summary>
        public enum Flow
        {
            LoginPassword,
            Register,
            ForgotNewPassword
        }

        /// <summary>
        /// ForgotAdvance is set after a recovery code is sent and makes a complete six-digit code
        /// verify automatically. Off disables that.
        /// </summary>
        private enum CodeMode
        {
            Off,
            ForgotAdvance
        }
    }
}
