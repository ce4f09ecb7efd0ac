/*
 * Polls a ban-check endpoint every three seconds for the current profile's user id and shows a ban
 * panel when a ban is reported. Each reply is parsed as JSON into BanResponse. Codes 1 and 2 fill
 * the panel and persist the ban to PlayerPrefs, while any other code deletes the stored keys and
 * hides the panel. On start, a stored ban is shown before the first poll, so the panel reappears
 * across restarts until the server reports no ban. The isBanned flag keeps the panel up when a
 * request fails.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.Accounts;

public class BanChecker : MonoBehaviour
{
    public ProfileManager profileManager; // Link to ProfileManager
    public GameObject banPanel; // Panel for ban notification
    public Text userIdText; // Text for displaying UserID in ban panel
    public Text banStatusText; // Text for displaying ban status
    public Text banReasonText; // Text for displaying ban reason
    public Text banDateText; // Text for displaying ban date
    public Text banDurationText; // Text for displaying ban duration

    private string checkBanUrl = "https://game-server.example/TS/check_ban.php";
    /// <summary>
    /// Set by DisplayBanPanel and cleared only by a not-banned reply; failed requests leave it
    /// unchanged.
    /// </summary>
    private bool isBanned = false;

    [System.Serializable]
    public class BanResponse
    {
        /// <summary>
        /// Any value other than 1 or 2 counts as not banned. That includes 0, which JsonUtility
        /// leaves when the field is absent.
        /// </summary>
        public int is_banned;      // 1 - permanently banned, 2 - temporarily banned
        public string ban_date;
        public string reason;
        public int ban_duration; // Duration in minutes
    }

    void Start()
    {
        // Load ban information from PlayerPrefs when script starts
        LoadBanData();

        // Periodically check for the ban every 3 seconds
        InvokeRepeating("CheckBanPeriodically", 0f, 3f);
    }

    /// <summary>
    /// Runs every frame. It refreshes the id label, and hides the panel and logs an error on every
    /// frame in which the profile or its user id is missing.
    /// </summary>
    void Update()
    {
        if (profileManager != null)
        {
            int userId = profileManager.userId;
            if (userId != 0)
            {
                userIdText.text = "ID: " + userId;
            }
            else
            {
                Debug.LogError("UserID is 0. Please ensure ProfileManager is correctly set up.");
                banPanel.SetActive(false);
            }
        }
        else
        {
            Debug.LogError("ProfileManager is not assigned.");
            banPanel.SetActive(false);
        }
    }

    private void CheckBanPeriodically()
    {
        if (profileManager != null && profileManager.userId != 0)
        {
            CheckBan(profileManager.userId);
        }
    }

    public void CheckBan(int userId)
    {
        StartCoroutine(CheckBanCoroutine(userId));
    }

    private IEnumerator CheckBanCoroutine(int userId)
    {
        WWWForm form = new WWWForm();
        form.AddField("user_id", userId);

        using (UnityWebRequest www = UnityWebRequest.Post(checkBanUrl, form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string response = www.downloadHandler.text;
                BanResponse banResponse = JsonUtility.FromJson<BanResponse>(response);

                if (banResponse.is_banned == 1)
                {
                    DisplayBanPanel(banResponse, true); // Permanently banned
                }
                else if (banResponse.is_banned == 2)
                {
                    DisplayBanPanel(banResponse, false); // Temporarily banned
                }
                else
                {
                    ClearBanData();
                    banPanel.SetActive(false); // Hide the panel if no ban
                    isBanned = false; // User is not banned
                }
            }
            else
            {
                Debug.LogError("Error checking ban status: " + www.error);
                // After a failed request, a visible ban panel stays up; it is hidden only when no
                // ban is currently known.
                if (!isBanned)
                {
                    banPanel.SetActive(false); // Hide the panel in case of an error if not banned
                }
            }
        }
    }

    private void DisplayBanPanel(BanResponse banResponse, bool isPermanent)
    {
        banStatusText.text = isPermanent ? "Факт добавления блокировки:" : "Вы заблокированы на сервере.";

        banReasonText.text = "Причина: " + banResponse.reason;

        banDateText.text = "Дата бана: " + banResponse.ban_date;

        banDurationText.text = isPermanent
            ? "Время до разбана: вечная блокировка"
            : "Время до разбана: " + FormatBanDuration(banResponse.ban_duration);

        banPanel.SetActive(true); // Show the panel
        isBanned = true; // User is banned

        SaveBanData(banResponse, isPermanent);
    }

    private void SaveBanData(BanResponse banResponse, bool isPermanent)
    {
        PlayerPrefs.SetInt("is_banned", banResponse.is_banned);
        PlayerPrefs.SetString("ban_date", banResponse.ban_date);
        PlayerPrefs.SetString("reason", banResponse.reason);
        PlayerPrefs.SetInt("ban_duration", banResponse.ban_duration);
        PlayerPrefs.SetInt("is_permanent", isPermanent ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void LoadBanData()
    {
        if (PlayerPrefs.HasKey("is_banned"))
        {
            BanResponse banResponse = new BanResponse
            {
                is_banned = PlayerPrefs.GetInt("is_banned"),
                ban_date = PlayerPrefs.GetString("ban_date"),
                reason = PlayerPrefs.GetString("reason"),
                ban_duration = PlayerPrefs.GetInt("ban_duration")
            };
            // Permanence is read back from its own key rather than rederived from is_banned.
            bool isPermanent = PlayerPrefs.GetInt("is_permanent") == 1;

            // Showing the cached ban also writes the same keys back through SaveBanData.
            DisplayBanPanel(banResponse, isPermanent);
        }
    }

    private void ClearBanData()
    {
        PlayerPrefs.DeleteKey("is_banned");
        PlayerPrefs.DeleteKey("ban_date");
        PlayerPrefs.DeleteKey("reason");
        PlayerPrefs.DeleteKey("ban_duration");
        PlayerPrefs.DeleteKey("is_permanent");
        PlayerPrefs.Save();
    }

    private string FormatBanDuration(int banDuration)
    {
        // The duration is in minutes, with 1440 per day and 60 per hour. For 1505: 1505 / 1440 = 1
        // day, (1505 % 1440) / 60 = 1 hour, 1505 % 60 = 5 minutes. Zero parts are skipped, so 0
        // yields an empty string.
        int days = banDuration / 1440;
        int hours = (banDuration % 1440) / 60;
        int minutes = banDuration % 60;

        string result = "";

        if (days > 0)
        {
            result += $"{days} {GetDeclension(days, "день", "дня", "дней")} ";
        }
        if (hours > 0)
        {
            result += $"{hours} {GetDeclension(hours, "час", "часа", "часов")} ";
        }
        if (minutes > 0)
        {
            result += $"{minutes} {GetDeclension(minutes, "минута", "минуты", "минут")}";
        }

        return result.Trim();
    }

    /// <summary>
    /// Chooses among three Russian noun forms. A number ending in 1 but not 11 takes the first form
    /// (1, 21). One ending in 2–4 outside 12–14 takes the second (2, 23). Everything else,
    /// including 0, 5–20 and 111, takes the third.
    /// </summary>
    private string GetDeclension(int number, string nominative, string genitiveSingular, string genitivePlural)
    {
        if (number % 10 == 1 && number % 100 != 11)
        {
            return nominative;
        }
        if (number % 10 >= 2 && number % 10 <= 4 && (number % 100 < 10 || number % 100 >= 20))
        {
            return genitiveSingular;
        }
        return genitivePlural;
    }
}
