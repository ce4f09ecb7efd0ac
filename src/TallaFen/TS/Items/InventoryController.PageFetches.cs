/*
 * Loads the player's market listings, purchase history and sales history from configured URLs and
 * hands each page to its display method. The three coroutines follow one pattern: each exits when
 * its URL is empty, no user id is known, a fetch for the same list is running, or a follow-up page
 * is requested after the end was reached. A reset clears the cached pages and offset first. A
 * successful reply is parsed, appended to the list's cache and shown; then, success or not, the
 * loading flag is cleared and a scroll-near-bottom hook is set up to fetch the next page.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Newtonsoft.Json;
using TallaFen.TS.Accounts;
using TallaFen.TS.Trading;

namespace TallaFen.TS.Items
{
    public partial class InventoryController : MonoBehaviour
    {
        /// <summary>
        /// Pass reset true to reload from offset zero; false appends the next page after what is
        /// already cached.
        /// </summary>
        private IEnumerator FetchPlayerListingsPage(bool reset)
        {
            if (string.IsNullOrEmpty(getPlayerListingsUrl)) yield break;
            int uid = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            // A missing ProfileManager counts as user id 0 and stops the fetch.
            if (uid <= 0) yield break;
            // Blocks overlapping requests for this list, such as scroll events firing while a page
            // is in flight.
            if (openRequestsFetchLoading) yield break;
            // Follow-up pages stop once the server has signalled the end; a reset always proceeds.
            if (!reset && !openRequestsFetchHasMore) yield break;

            openRequestsFetchLoading = true;
            if (reset)
            {
                openRequestsFetchOffset = 0;
                openRequestsFetchHasMore = true;
                openRequestsPaged.Clear();
                // Clearing the hook flag lets the helper attach the scroll hook again for the
                // rebuilt list.
                openRequestsScrollHooked = false;
            }

            // For example, offset 40 with a page size of 20 requests ?offset=40&limit=20.
            string url = $"{getPlayerListingsUrl}?offset={openRequestsFetchOffset}&limit={ListPageSize}";
            using (UnityWebRequest req = CreateMarketApiRequest(url, "GET"))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string raw = req.downloadHandler.text;
                        // Strips a leading U+FEFF byte-order mark so the text begins with the JSON
                        // itself.
                        if (!string.IsNullOrEmpty(raw) && raw[0] == '\uFEFF')
                            raw = raw.Substring(1);
                        var response = JsonUtility.FromJson<PlayerListingsResponse>(raw);
                        if (response != null && response.status == "success" && response.listings != null)
                        {
                            // A full page keeps paging even if hasMore is false: with page size
                            // 20, a reply of 20 items keeps it true, and a following reply of 0
                            // items ends it unless hasMore is set.
                            openRequestsFetchHasMore = response.hasMore || response.listings.Length >= ListPageSize;
                            // The offset advances by the count actually received, not by the
                            // requested limit.
                            openRequestsFetchOffset += response.listings.Length;
                            openRequestsPaged.AddRange(response.listings);
                            // The reset flag tells the display whether to replace the list or
                            // append to it.
                            DisplayOpenRequests(response.listings, reset);
                        }
                        else if (reset)
                        {
                            // A failed or empty reply on reset still clears the display; on a
                            // follow-up page the items already shown are left alone.
                            DisplayOpenRequests(new PlayerListing[0], resetList: true);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Only parsing and display errors land here; a failed request skips
                        // parsing without logging.
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга наших выставлений: {e.Message}");
                    }
                }
            }

            // Cleared after the request block whatever the outcome, so a failed page can be
            // fetched again.
            openRequestsFetchLoading = false;
            // The hook flag is passed by ref so the helper can record that the list is hooked; its
            // callback requests the next page.
            HookScrollNearBottom(openRequestsItemsContent, ref openRequestsScrollHooked, () => StartCoroutine(FetchPlayerListingsPage(false)));
        }

        private IEnumerator FetchPurchaseHistoryPage(bool reset)
        {
            if (string.IsNullOrEmpty(getPurchaseHistoryUrl)) yield break;
            int uid = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            if (uid <= 0) yield break;
            if (purchaseHistoryFetchLoading) yield break;
            if (!reset && !purchaseHistoryFetchHasMore) yield break;

            purchaseHistoryFetchLoading = true;
            if (reset)
            {
                purchaseHistoryFetchOffset = 0;
                purchaseHistoryFetchHasMore = true;
                purchaseHistoryPaged.Clear();
            }

            string url = $"{getPurchaseHistoryUrl}?offset={purchaseHistoryFetchOffset}&limit={ListPageSize}";
            using (UnityWebRequest req = CreateMarketApiRequest(url, "GET"))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string raw = req.downloadHandler.text;
                        if (!string.IsNullOrEmpty(raw) && raw[0] == '\uFEFF')
                            raw = raw.Substring(1);
                        var response = JsonUtility.FromJson<PurchaseHistoryResponse>(raw);
                        if (response != null && response.status == "success" && response.history != null)
                        {
                            purchaseHistoryFetchHasMore = response.hasMore || response.history.Length >= ListPageSize;
                            purchaseHistoryFetchOffset += response.history.Length;
                            purchaseHistoryPaged.AddRange(response.history);
                            DisplayPurchaseHistory(response.history, reset);
                        }
                        else if (reset)
                        {
                            DisplayPurchaseHistory(new PurchaseHistoryItem[0], resetList: true);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга истории покупок: {e.Message}");
                    }
                }
            }

            purchaseHistoryFetchLoading = false;
            // Purchase and sales history share the closed-requests content, each with its own hook
            // flag.
            HookScrollNearBottom(closedRequestsItemsContent, ref purchaseHistoryScrollHooked, () => StartCoroutine(FetchPurchaseHistoryPage(false)));
        }

        private IEnumerator FetchSalesHistoryPage(bool reset)
        {
            if (string.IsNullOrEmpty(getSalesHistoryUrl)) yield break;
            int uid = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            if (uid <= 0) yield break;
            if (salesHistoryFetchLoading) yield break;
            if (!reset && !salesHistoryFetchHasMore) yield break;

            salesHistoryFetchLoading = true;
            if (reset)
            {
                salesHistoryFetchOffset = 0;
                salesHistoryFetchHasMore = true;
                salesHistoryPaged.Clear();
                salesHistoryScrollHooked = false;
            }

            string url = $"{getSalesHistoryUrl}?offset={salesHistoryFetchOffset}&limit={ListPageSize}";
            using (UnityWebRequest req = CreateMarketApiRequest(url, "GET"))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string raw = req.downloadHandler.text;
                        if (!string.IsNullOrEmpty(raw) && raw[0] == '\uFEFF')
                            raw = raw.Substring(1);
                        var response = JsonUtility.FromJson<SalesHistoryResponse>(raw);
                        if (response != null && response.status == "success" && response.history != null)
                        {
                            salesHistoryFetchHasMore = response.hasMore || response.history.Length >= ListPageSize;
                            salesHistoryFetchOffset += response.history.Length;
                            salesHistoryPaged.AddRange(response.history);
                            DisplaySalesHistory(response.history, reset);
                        }
                        else if (reset)
                        {
                            DisplaySalesHistory(new SalesHistoryItem[0], resetList: true);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга истории продаж: {e.Message}");
                    }
                }
            }

            salesHistoryFetchLoading = false;
            HookScrollNearBottom(closedRequestsItemsContent, ref salesHistoryScrollHooked, () => StartCoroutine(FetchSalesHistoryPage(false)));
        }
    }
}
