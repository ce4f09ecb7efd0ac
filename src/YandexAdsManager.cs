/*
 * Handles ad block ids and the menu rewarded ad's gold, which the game server counts. The banner
 * and rewarded-ad show calls only store the block id and call back at once with false. The status
 * and claim coroutines both post through PostAuthorized. PostAuthorized takes the session user id
 * from SessionManager, sends its auth fields as a form, and hands back either the parsed JSON
 * object or an error text. The coroutines then read "status", "message" and the counters from that
 * JSON, and report only through their callbacks.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using YandexMobileAds.Base;

/// <summary>
/// Реклама Яндекса (РСЯ): баннеры паузы и загрузки, ролик с вознаграждением в меню.
/// Лимит и выдачу золота за ролик считает сервер.
/// </summary>
public static class YandexAdsManager
{
    private const string RewardedAdStatusUrl = "https://game.example/TS/rewarded_ad_status.php";
    private const string RewardedAdClaimUrl = "https://game.example/TS/rewarded_ad_claim.php";

    /// <summary>
    /// Filled by ReadStatus from the same JSON keys in both the status and claim replies; a missing
    /// number becomes 0 and a missing reset_at_msk stays null.
    /// </summary>
    public struct MenuRewardedAdStatus
    {
        public int Remaining;
        public int DailyLimit;
        public string ResetAtMsk;
    }

    /// <summary>
    /// Ok is true only when the server answered "success"; Error then holds either the session,
    /// network or parse error (no JSON, other fields left default) or the server's message.
    /// </summary>
    public struct MenuRewardedAdClaimResult
    {
        public bool Ok;
        public string Error;
        public MenuRewardedAdStatus Status;
        public int NewGold;
        public int AddedGold;
    }

    private static string _pauseBannerBlockId;
    private static string _rewardedBlockId;

    /// <summary>ID блока RuStore, если задан; иначе ID Google Play.</summary>
    public static string ResolveAdBlockId(string yandexId, string ruStoreId)
    {
        // An empty or null RuStore id falls back, so ResolveAdBlockId("A", "") gives "A" and
        // ResolveAdBlockId("A", "B") gives "B".
        return !string.IsNullOrEmpty(ruStoreId) ? ruStoreId : yandexId;
    }

    public static void ShowPauseBanner(string blockId, AdPosition position, Action<bool> onShown)
    {
        _pauseBannerBlockId = blockId;
        // Баннер не загружен SDK — показывать нечего.
        onShown?.Invoke(false);
    }

    public static void HidePauseBanner()
    {
        _pauseBannerBlockId = null;
    }

    public static void HideLoadingBanner()
    {
    }

    public static void PreloadMenuRewardedAd(string blockId)
    {
        _rewardedBlockId = blockId;
    }

    /// <summary>Показывает ролик; onDone(true) только если ролик досмотрен до награды.</summary>
    public static void ShowMenuRewardedAd(string blockId, MonoBehaviour host, Action<bool, string> onDone)
    {
        PreloadMenuRewardedAd(blockId);
        // Ролик не загружен SDK — награды нет.
        onDone?.Invoke(false, "Реклама не загружена");
    }

    public static IEnumerator FetchMenuRewardedAdStatusCoroutine(Action<bool, MenuRewardedAdStatus, string> onDone)
    {
        JObject json = null;
        string error = null;
        // Yielding the nested iterator runs PostAuthorized to its end before the next line, and
        // the lambda writes the captured locals that the following check reads.
        yield return PostAuthorized(RewardedAdStatusUrl, (j, e) => { json = j; error = e; });
        // No JSON means PostAuthorized failed before parsing a reply, and error holds its reason.
        if (json == null)
        {
            onDone?.Invoke(false, default, error);
            yield break;
        }
        // Any status other than "success", absent included, counts as failure, yet the counters
        // are still read from the reply.
        bool ok = (string)json["status"] == "success";
        onDone?.Invoke(ok, ReadStatus(json), ok ? null : (string)json["message"]);
    }

    public static IEnumerator ClaimMenuRewardedGoldCoroutine(Action<MenuRewardedAdClaimResult> onDone)
    {
        JObject json = null;
        string error = null;
        yield return PostAuthorized(RewardedAdClaimUrl, (j, e) => { json = j; error = e; });
        // Error starts as the transport error so it is kept when no JSON came back.
        var result = new MenuRewardedAdClaimResult { Error = error };
        if (json != null)
        {
            result.Ok = (string)json["status"] == "success";
            result.Error = result.Ok ? null : (string)json["message"];
            result.Status = ReadStatus(json);
            // A missing key casts to a null int? and becomes 0.
            result.NewGold = (int?)json["new_gold"] ?? 0;
            result.AddedGold = (int?)json["added_gold"] ?? 0;
        }
        onDone?.Invoke(result);
    }

    private static MenuRewardedAdStatus ReadStatus(JObject json)
    {
        return new MenuRewardedAdStatus
        {
            Remaining = (int?)json["remaining"] ?? 0,
            DailyLimit = (int?)json["daily_limit"] ?? 0,
            ResetAtMsk = (string)json["reset_at_msk"],
        };
    }

    private static IEnumerator PostAuthorized(string url, Action<JObject, string> onDone)
    {
        int userId = SessionManager.ResolveUserId();
        // A user id of zero or below means no session, and no request is sent.
        if (userId <= 0)
        {
            onDone(null, "Нет сессии");
            yield break;
        }
        WWWForm form = new WWWForm();
        SessionManager.AddAuthToForm(form, userId);
        // The using block disposes the request on every exit, the yield break branches included.
        using (UnityWebRequest www = UnityWebRequest.Post(url, form))
        {
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                onDone(null, www.error);
                yield break;
            }
            JObject json = null;
            try
            {
                // A body that is not a JSON object throws and is reported with the exception
                // message.
                json = JObject.Parse(www.downloadHandler.text);
            }
            catch (Exception e)
            {
                onDone(null, e.Message);
                yield break;
            }
            // onDone runs exactly once on each path through this method.
            onDone(json, null);
        }
    }
}
