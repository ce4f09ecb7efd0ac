/*
 * Collects email, password, nickname and phone from UI fields and posts them as a form to a
 * registration endpoint. Start wires the continue button to RegisterUser. RegisterUser shows an
 * error if a required field is empty; otherwise it starts the request coroutine. The reply is
 * checked first for a transport failure, then against one exact duplicate-email sentence, and
 * anything else is shown as success. Success and error messages each fade in, stay for a while and
 * fade out in their own coroutines.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class AccountManager : MonoBehaviour
{
    [Header("Input Fields")]
    public InputField emailInput;
    public InputField passwordInput;
    public InputField nicknameInput;
    public InputField phoneInput;

    [Header("Feedback")]
    public Text feedbackText;  // Сообщение об успешной регистрации
    public Text errorText;     // Сообщение об ошибке

    [Header("Continue Button")]
    public Button continueButton; // Ссылка на одну кнопку для продолжения

    void Start()
    {
        // The error text starts invisible through its canvas renderer alpha. The later
        // CrossFadeAlpha calls animate that same alpha up from zero and back down.
        errorText.canvasRenderer.SetAlpha(0.0f);  // Скрываем ошибку при старте

        // Подключаем кнопку через метод AddListener
        continueButton.onClick.AddListener(OnContinueButtonClicked);
    }

    /// <summary>
    /// Phone is optional: only email, password and nickname are checked. A whitespace-only value
    /// passes, because IsNullOrEmpty does not trim.
    /// </summary>
    public void RegisterUser()
    {
        // Проверяем, если хотя бы одно из полей (кроме телефона) пустое
        if (string.IsNullOrEmpty(emailInput.text) || string.IsNullOrEmpty(passwordInput.text) || string.IsNullOrEmpty(nicknameInput.text))
        {
            StartCoroutine(ShowErrorText("Все поля, кроме телефона, обязательны для заполнения!"));
            return;
        }

        // Если все поля заполнены, выполняем регистрацию
        StartCoroutine(RegisterCoroutine());
    }

    // Метод для обработки нажатия кнопки "Далее"
    private void OnContinueButtonClicked()
    {
        RegisterUser();
    }

    private IEnumerator RegisterCoroutine()
    {
        WWWForm form = new WWWForm();
        form.AddField("email", emailInput.text);
        form.AddField("password", passwordInput.text);
        form.AddField("nickname", nicknameInput.text);
        form.AddField("phone", phoneInput.text);

        // URL сервера
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-server.example/TS/register.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                StartCoroutine(ShowErrorText("Ошибка регистрации: " + www.error));
            }
            else if (www.downloadHandler.text == "User with this email already exists.")
            {
                StartCoroutine(ShowErrorText("Пользователь с таким email уже существует."));
            }
            else
            {
                // Показываем сообщение об успешной регистрации
                StartCoroutine(ShowSuccessText("Вы успешно зарегистрировались!"));
            }
        }
    }

    private IEnumerator ShowSuccessText(string message)
    {
        feedbackText.text = message;
        feedbackText.color = new Color(feedbackText.color.r, feedbackText.color.g, feedbackText.color.b, 0);
        feedbackText.gameObject.SetActive(true);

        // Alpha starts at zero and rises by Time.deltaTime each frame, so the fade-in takes about
        // one second. At 60 fps that is roughly 60 steps.
        float alpha = 0;
        while (alpha <= 1)
        {
            feedbackText.color = new Color(feedbackText.color.r, feedbackText.color.g, feedbackText.color.b, alpha);
            yield return null;
            alpha += Time.deltaTime;
        }

        // Ждем 3 секунды, затем исчезаем
        yield return new WaitForSeconds(3f);

        // The fade-out mirrors the fade-in over about one second, and the text object is then
        // deactivated.
        alpha = 1;
        while (alpha >= 0)
        {
            feedbackText.color = new Color(feedbackText.color.r, feedbackText.color.g, feedbackText.color.b, alpha);
            yield return null;
            alpha -= Time.deltaTime;
        }

        feedbackText.gameObject.SetActive(false);
    }

    private IEnumerator ShowErrorText(string message)
    {
        errorText.text = message;
        // The 3-second wait starts together with the 1.5-second fade-in. The text therefore sits
        // at full opacity for about 1.5 seconds before the 1.5-second fade-out, all in scaled
        // time.
        errorText.CrossFadeAlpha(1.0f, 1.5f, false);

        yield return new WaitForSeconds(3f);

        errorText.CrossFadeAlpha(0.0f, 1.5f, false);
    }
}
