/*
 * Shows a player's rank for two separate ratings, matchmaking and duo, each with a current,
 * maximum and minimum MMR. Start reads the six values from PlayerPrefs, redraws both panels and
 * builds a cache of scene Images and Texts keyed by lowercased name. LoadUserMMR is a coroutine
 * that posts the user id to a server, parses the JSON reply and passes the new current MMR to
 * UpdateMMR, which saves it and redraws. Each redraw picks the first Rank whose inclusive range
 * holds the value, fills the assigned inspector fields, then updates conventionally named scene
 * objects through the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TallaFen.TS.UI;

namespace TallaFen.TS.Ranks
{
    /// <summary>
    /// One rank band with both bounds inclusive in every lookup here, so bands 0–999 and 1000–1999
    /// do not overlap; when bands do overlap, the first one in list order wins.
    /// </summary>
    [Serializable]
    public class Rank
    {
        public string name;
        public int minMMR;
        public int maxMMR;
        public Sprite sprite;
    }

    public class RankManager : MonoBehaviour
    {
        /// <summary>
        /// The background images, duplicate fields and triple fields are optional and null-checked
        /// before use. The current rank image and text fields below are written without a check
        /// whenever a rank matches, so they must be assigned.
        /// </summary>
        public UnityEngine.UI.Image mmRankBackgroundColorImage;
        public UnityEngine.UI.Image duoRankBackgroundColorImage;

        public List<MMRColorRange> mmColors; // Inspector: Диапазоны и цвета для МатчМейкинга
        public List<MMRColorRange> duoColors; // Inspector: Диапазоны и цвета для дуо

        public List<Rank> mmRanks; // Inspector: Список рангов МатчМейкинга

        public UnityEngine.UI.Image mmCurrentRankImage;
        public Text mmCurrentRankText;
        public Text mmCurrentMMRText;
        public Text mmMaxMMRText;
        public Text mmMinMMRText;
        public UnityEngine.UI.Image mmMaxRankImage;
        public Text mmMaxRankText;

        public List<Rank> duoRanks; // Inspector: Список рангов дуо рейтинга

        public UnityEngine.UI.Image duoCurrentRankImage;
        public Text duoCurrentRankText;
        public Text duoCurrentMMRText;
        public Text duoMaxMMRText;
        public Text duoMinMMRText;
        public UnityEngine.UI.Image duoMaxRankImage;
        public Text duoMaxRankText;

        /// <summary>
        /// These hold the values stored under PlayerPrefs keys PlayerMMR, DuoMMR, PlayerMaxMMR,
        /// PlayerMinMMR, DuoMaxMMR and DuoMinMMR, and are zero when a key is missing.
        /// </summary>
        private int mmCurrentMMR = 0;
        private int duoCurrentMMR = 0;
        private int mmMaxMMR = 0;
        private int duoMaxMMR = 0;
        private int mmMinMMR = 0;
        private int duoMinMMR = 0;

        public Text mmDuplicateRankText;
        public UnityEngine.UI.Image mmDuplicateRankImage;
        public Text duoDuplicateRankText;
        public UnityEngine.UI.Image duoDuplicateRankImage;

        public Text mmTripleMMRText;
        public UnityEngine.UI.Image mmTripleRankBackground;
        public Text duoTripleMMRText;
        public UnityEngine.UI.Image duoTripleRankBackground;

        // Кэш для найденных UI элементов (для оптимизации)
        private Dictionary<string, Image> cachedRankImages = new Dictionary<string, Image>();
        /// <summary>
        /// Keys are lowercased GameObject names. When several objects share a name, only the first
        /// one found is kept, and FindObjectsSortMode.None fixes no order, so which object wins is
        /// not defined.
        /// </summary>
        private Dictionary<string, Text> cachedRankTexts = new Dictionary<string, Text>();
        /// <summary>
        /// Set once the cache is built. The cache is never rebuilt, so UI objects created later are
        /// not picked up by name.
        /// </summary>
        private bool hasSetupUICache = false;

        /// <summary>
        /// Missing PlayerPrefs keys give 0 for every value, so a fresh install shows whichever rank
        /// covers 0.
        /// </summary>
        private void Start()
        {
            // Загружаем данные ММР рейтинга
            mmCurrentMMR = PlayerPrefs.GetInt("PlayerMMR", 0);
            duoCurrentMMR = PlayerPrefs.GetInt("DuoMMR", 0);
            
            mmMaxMMR = PlayerPrefs.GetInt("PlayerMaxMMR", 0);
            mmMinMMR = PlayerPrefs.GetInt("PlayerMinMMR", 0);

            duoMaxMMR = PlayerPrefs.GetInt("DuoMaxMMR", 0);
            duoMinMMR = PlayerPrefs.GetInt("DuoMinMMR", 0);

            // The redraws run before SetupUICache below. If a rank matches, UpdateRankUIByName
            // builds the cache during the redraw and the later call returns at its guard.
            UpdateMMRankUI();
            UpdateDuoRankUI();
            
            // Кэшируем UI элементы для оптимизации
            SetupUICache();
        }
        
        private void SetupUICache()
        {
            // The guard makes repeated calls cheap, because the full scene search runs only once.
            if (hasSetupUICache) return;
            
            cachedRankImages.Clear();
            cachedRankTexts.Clear();
            
            // Ищем все Image компоненты с нужными именами
            Image[] allImages = FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // FindObjectsInactive.Include also caches elements under disabled panels, so they are
            // updated while hidden and show current values when opened.
            foreach (Image img in allImages)
            {
                if (img != null && !string.IsNullOrEmpty(img.name))
                {
                    // Lowercasing here matches the lowercased keys built in UpdateRankUIByName, so
                    // an object named Rank_Icon_MM_Self is still found.
                    string nameLower = img.name.ToLower();
                    if (!cachedRankImages.ContainsKey(nameLower))
                    {
                        cachedRankImages[nameLower] = img;
                    }
                }
            }
            
            // Ищем все Text компоненты с нужными именами
            Text[] allTexts = FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Text txt in allTexts)
            {
                if (txt != null && !string.IsNullOrEmpty(txt.name))
                {
                    string nameLower = txt.name.ToLower();
                    if (!cachedRankTexts.ContainsKey(nameLower))
                    {
                        cachedRankTexts[nameLower] = txt;
                    }
                }
            }
            
            hasSetupUICache = true;
            Debug.Log($"[RankManager] Кэшировано {cachedRankImages.Count} Images и {cachedRankTexts.Count} Texts");
        }

        /// <summary>
        /// Must be run through StartCoroutine. It posts user_id as a form field and picks the duo
        /// or matchmaking endpoint from isDuo. A failed request changes nothing, and nothing is
        /// retried or reported.
        /// </summary>
        public IEnumerator LoadUserMMR(int userId, bool isDuo)
        {
            string url = isDuo ? "https://game-server.example/TS/get_duo_mmr.php" : "https://game-server.example/TS/get_mm_mmr.php";
            WWWForm form = new WWWForm();
            form.AddField("user_id", userId);

            using (UnityWebRequest www = UnityWebRequest.Post(url, form))
            {
                // Execution resumes here only after the request finishes, whether it succeeded or
                // failed.
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    string jsonResponse = www.downloadHandler.text;
                    // Any exception raised in this block, during parsing or in the redraw, is
                    // caught below and dropped. Fields assigned before the throw keep their new
                    // values, but their PlayerPrefs writes are skipped.
                    try
                    {
                        // JsonUtility maps JSON keys to fields by exact name, so a reply without
                        // max_mmr, for example, yields 0 for that value.
                        UserMMRResponse responseData = JsonUtility.FromJson<UserMMRResponse>(jsonResponse);

                        if (isDuo)
                        {
                            // Current MMR goes through UpdateMMR, which saves it only when it
                            // changed. Max and min are always overwritten and saved, and are set
                            // first so that the redraw in UpdateMMR shows them.
                            duoMaxMMR = responseData.max_mmr;
                            duoMinMMR = responseData.min_mmr;
                            UpdateMMR(responseData.current_mmr, isDuo: true);

                            PlayerPrefs.SetInt("DuoMaxMMR", duoMaxMMR);
                            PlayerPrefs.SetInt("DuoMinMMR", duoMinMMR);
                        }
                        else
                        {
                            mmMaxMMR = responseData.max_mmr;
                            mmMinMMR = responseData.min_mmr;
                            UpdateMMR(responseData.current_mmr, isDuo: false);

                            PlayerPrefs.SetInt("PlayerMaxMMR", mmMaxMMR);
                            PlayerPrefs.SetInt("PlayerMinMMR", mmMinMMR);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The value is written to PlayerPrefs only when it differs from the stored one, but the
        /// panel is redrawn in both cases. For example, a current value of 1200 and an incoming
        /// 1200 means no save but still a redraw, which shows the max and min just set by
        /// LoadUserMMR.
        /// </summary>
        public void UpdateMMR(int newMMR, bool isDuo)
        {
            if (isDuo)
            {
                if (duoCurrentMMR != newMMR)
                {
                    duoCurrentMMR = newMMR;
                    PlayerPrefs.SetInt("DuoMMR", duoCurrentMMR);
                }
                UpdateDuoRankUI();
            }
            else
            {
                if (mmCurrentMMR != newMMR)
                {
                    mmCurrentMMR = newMMR;
                    PlayerPrefs.SetInt("PlayerMMR", mmCurrentMMR);
                }
                UpdateMMRankUI();
            }
        }

        /// <summary>
        /// With ranks 0–999 and 1000–1999, an MMR of 999 selects the first and 1000 the second. If
        /// the MMR is outside every band, for example -5, the loop matches nothing: the
        /// current-rank widgets, the color and the named elements keep their old content, and only
        /// the max, min and max-rank parts below are refreshed.
        /// </summary>
        private void UpdateMMRankUI()
        {
            foreach (var rank in mmRanks)
            {
                if (mmCurrentMMR >= rank.minMMR && mmCurrentMMR <= rank.maxMMR)
                {
                    mmCurrentRankImage.sprite = rank.sprite;
                    // The rank name is joined before translation, so each rank produces its own
                    // lookup string.
                    mmCurrentRankText.text = GameLocalization.Translate("Ваше звание: " + rank.name);

                    if (mmRankBackgroundColorImage != null)
                    {
                        mmRankBackgroundColorImage.color = GetColorForMMR(mmColors, mmCurrentMMR);
                    }

                    if (mmDuplicateRankText != null)
                    {
                        mmDuplicateRankText.text = GameLocalization.Translate("Текущее звание: " + rank.name);
                    }

                    if (mmDuplicateRankImage != null)
                    {
                        mmDuplicateRankImage.sprite = rank.sprite;
                    }

                    if (mmTripleMMRText != null)
                    {
                        // This text is not passed through translation.
                        mmTripleMMRText.text = $"MMR: {mmCurrentMMR}";
                    }

                    if (mmTripleRankBackground != null)
                    {
                        mmTripleRankBackground.sprite = rank.sprite;
                    }

                    if (mmCurrentMMRText != null)
                    {
                        mmCurrentMMRText.text = GameLocalization.Translate($"Текущий MMR: {mmCurrentMMR}");
                    }

                    UpdateRankUIByName("MM", mmCurrentMMR, rank, mmColors);
                    // Stops at the first match, so list order settles overlapping bands.
                    break;
                }
            }

            // These run whether or not a current rank matched.
            if (mmMaxMMRText != null)
            {
                mmMaxMMRText.text = GameLocalization.Translate($"Макс. MMR: {mmMaxMMR}");
            }

            if (mmMinMMRText != null)
            {
                mmMinMMRText.text = GameLocalization.Translate($"Мин. MMR: {mmMinMMR}");
            }

            // Both fields must be set for either to change. When no band covers the stored
            // maximum, the sprite is cleared and the fallback label is shown.
            if (mmMaxRankImage != null && mmMaxRankText != null)
            {
                Rank maxRank = GetMaxRank(mmRanks, mmMaxMMR);
                mmMaxRankImage.sprite = maxRank != null ? maxRank.sprite : null;
                mmMaxRankText.text = GameLocalization.Translate("Макс. звание: " + (maxRank?.name ?? "Неизвестно"));
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateMMRankUI on the duo fields, colors and ranks, and passes
        /// "Duo" as the type for the name-based lookups.
        /// </summary>
        private void UpdateDuoRankUI()
        {
            foreach (var rank in duoRanks)
            {
                if (duoCurrentMMR >= rank.minMMR && duoCurrentMMR <= rank.maxMMR)
                {
                    duoCurrentRankImage.sprite = rank.sprite;
                    duoCurrentRankText.text = GameLocalization.Translate("Ваше звание: " + rank.name);

                    if (duoRankBackgroundColorImage != null)
                    {
                        duoRankBackgroundColorImage.color = GetColorForMMR(duoColors, duoCurrentMMR);
                    }

                    if (duoDuplicateRankText != null)
                    {
                        duoDuplicateRankText.text = GameLocalization.Translate("Текущее звание: " + rank.name);
                    }

                    if (duoDuplicateRankImage != null)
                    {
                        duoDuplicateRankImage.sprite = rank.sprite;
                    }

                    if (duoTripleMMRText != null)
                    {
                        duoTripleMMRText.text = $"MMR: {duoCurrentMMR}";
                    }

                    if (duoTripleRankBackground != null)
                    {
                        duoTripleRankBackground.sprite = rank.sprite;
                    }

                    if (duoCurrentMMRText != null)
                    {
                        duoCurrentMMRText.text = GameLocalization.Translate($"Текущий MMR: {duoCurrentMMR}");
                    }

                    UpdateRankUIByName("Duo", duoCurrentMMR, rank, duoColors);
                    break;
                }
            }

            if (duoMaxMMRText != null)
            {
                duoMaxMMRText.text = GameLocalization.Translate($"Макс. MMR: {duoMaxMMR}");
            }

            if (duoMinMMRText != null)
            {
                duoMinMMRText.text = GameLocalization.Translate($"Мин. MMR: {duoMinMMR}");
            }

            if (duoMaxRankImage != null && duoMaxRankText != null)
            {
                Rank maxRank = GetMaxRank(duoRanks, duoMaxMMR);
                duoMaxRankImage.sprite = maxRank != null ? maxRank.sprite : null;
                duoMaxRankText.text = GameLocalization.Translate("Макс. звание: " + (maxRank?.name ?? "Неизвестно"));
            }
        }

        // Обновление UI на основе имени
        private void UpdateRankUIByName(string type, int mmr, Rank rank, List<MMRColorRange> colorRanges)
        {
            // Убеждаемся, что кэш создан
            if (!hasSetupUICache)
            {
                // Builds the cache on first use, because Start redraws before it calls
                // SetupUICache itself.
                SetupUICache();
            }
            
            // Обновляем фон
            string outlineName = $"outline_{type}_self".ToLower();
            // Exact-name lookup: type "MM" gives the key outline_mm_self, and type "Duo" gives
            // outline_duo_self.
            if (cachedRankImages.TryGetValue(outlineName, out Image outlineImage))
            {
                if (outlineImage != null)
                {
                    outlineImage.color = GetColorForMMR(colorRanges, mmr);
                    outlineImage.SetAllDirty(); // Принудительно обновляем
                }
            }

            // Обновляем фоновый спрайт
            string bgName = $"background_{type}_self".ToLower();
            if (cachedRankImages.TryGetValue(bgName, out Image bgImage))
            {
                if (bgImage != null)
                {
                    bgImage.sprite = rank.sprite;
                    bgImage.SetAllDirty(); // Принудительно обновляем
                }
            }

            // Обновляем иконку ранга
            string iconName = $"rank_icon_{type}_self".ToLower();
            if (cachedRankImages.TryGetValue(iconName, out Image iconImage))
            {
                if (iconImage != null)
                {
                    iconImage.sprite = rank.sprite;
                    iconImage.SetAllDirty(); // Принудительно обновляем
                }
            }

            // Обновляем текст ранга (ищем по частичному совпадению)
            string nameKey = $"rank_name_{type}".ToLower();
            string mmrKey = $"rank_mmr_{type}".ToLower();
            
            // Texts match by substring, so every cached Text whose name contains the key, such as
            // rank_name_mm_header, is updated. The name check comes first, so a name containing
            // both keys gets the rank text.
            foreach (var kvp in cachedRankTexts)
            {
                if (kvp.Value == null) continue;
                
                if (kvp.Key.Contains(nameKey))
                {
                    kvp.Value.text = GameLocalization.Translate($"Звание сейчас: {rank.name}");
                }
                else if (kvp.Key.Contains(mmrKey))
                {
                    // The MMR line is not passed through translation.
                    kvp.Value.text = $"MMR: {mmr}";
                }
            }
        }

        /// <summary>
        /// Returns the color of the first range that holds the MMR, with inclusive bounds. With
        /// ranges 0–999 and 1000–1999, an MMR of 2500 gives white, as does an empty list.
        /// </summary>
        private Color GetColorForMMR(List<MMRColorRange> ranges, int mmr)
        {
            foreach (var range in ranges)
            {
                if (mmr >= range.minMMR && mmr <= range.maxMMR)
                    return range.color;
            }
            return Color.white;
        }

        // Метод для поиска максимального звания
        private Rank GetMaxRank(List<Rank> ranks, int maxMMR)
        {
            // Uses the same inclusive first-match test as the redraw loops, applied to the stored
            // maximum, and returns null when no band covers it.
            foreach (var rank in ranks)
            {
                if (maxMMR >= rank.minMMR && maxMMR <= rank.maxMMR)
                {
                    return rank;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The field names must match the server's JSON keys exactly for JsonUtility to fill them.
    /// </summary>
    [Serializable]
    public class UserMMRResponse
    {
        public int current_mmr;
        public int min_mmr;
        public int max_mmr;
    }

    /// <summary>
    /// Both bounds are inclusive, and the first matching entry in the list decides the color.
    /// </summary>
    [Serializable]
    public class MMRColorRange
    {
        public int minMMR;
        public int maxMMR;
        public Color color;
    }
}
