/*
 * Routes custom-scheme links to in-game UI. Links arrive through Application.deepLinkActivated, or
 * through Application.absoluteURL on start, focus and resume. All of them go to HandleDeepLink,
 * which drops a repeat of the last accepted URL and any other scheme, lowercases host and path,
 * and starts one coroutine per route. Each route coroutine polls once per frame, for up to
 * menuWaitTimeout real-time seconds, for its UI target (Menu.Instance or a LoadingScript), and
 * logs a warning and gives up if none appears. One handler survives scene loads, and later copies
 * destroy themselves.
 */
using System;
using System.Collections;
using UnityEngine;
using TallaFen.TS.UI;

namespace TallaFen.TS.Services
{
    public class DeepLinkHandler : MonoBehaviour
    {
        [SerializeField] private string appScheme = "tacticalshooter";
        [SerializeField] private float menuWaitTimeout = 10f;

        /// <summary>
        /// Set by the first Awake; a later copy finds a different instance here and destroys its
        /// own GameObject.
        /// </summary>
        private static DeepLinkHandler _instance;
        /// <summary>
        /// Recorded before routing, so an accepted URL is ignored until a different one arrives,
        /// even if its route was unsupported or its coroutine timed out. It is compared
        /// case-insensitively.
        /// </summary>
        private string _lastHandledUrl;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // absoluteURL is checked right after subscribing, so a link already present at startup
            // is handled as well.
            Application.deepLinkActivated += OnDeepLinkActivated;
            TryHandleInitialDeepLink();
        }

        private void OnDestroy()
        {
            Application.deepLinkActivated -= OnDeepLinkActivated;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Focus and unpause recheck absoluteURL; the repeat check in HandleDeepLink turns
            // these calls into no-ops for a link already handled.
            if (hasFocus)
            {
                TryHandleInitialDeepLink();
            }
        }

        private void OnApplicationPause(bool pause)
        {
            if (!pause)
            {
                TryHandleInitialDeepLink();
            }
        }

        private void OnDeepLinkActivated(string url)
        {
            HandleDeepLink(url);
        }

        private void TryHandleInitialDeepLink()
        {
            if (string.IsNullOrWhiteSpace(Application.absoluteURL))
            {
                return;
            }

            HandleDeepLink(Application.absoluteURL);
        }

        private void HandleDeepLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            if (string.Equals(_lastHandledUrl, url, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only absolute URIs parse, so a bare "payment/success" is logged as invalid.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                Debug.LogWarning($"[DeepLinkHandler] Invalid deep link: {url}");
                return;
            }

            // A link with another scheme is dropped silently and not recorded, so it never blocks
            // a later identical app link.
            if (!string.Equals(uri.Scheme, appScheme, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastHandledUrl = url;

            var host = (uri.Host ?? string.Empty).ToLowerInvariant();
            // Trimming slashes makes "payment/success/" and "payment/success" both give path
            // "success"; a link with no path segment gives an empty path.
            var path = (uri.AbsolutePath ?? string.Empty).Trim('/').ToLowerInvariant();

            Debug.Log($"[DeepLinkHandler] Received deep link: {uri.GetLeftPart(UriPartial.Path)} (host={host}, path={path})");

            if (host == "payment" && path == "success")
            {
                StartCoroutine(HandlePaymentRoute("success", uri));
                return;
            }

            // The failure branch passes on the matched word, so the coroutine can tell success
            // apart from failed, cancel or canceled.
            if (host == "payment" && (path == "failed" || path == "cancel" || path == "canceled"))
            {
                StartCoroutine(HandlePaymentRoute(path, uri));
                return;
            }

            if (host == "auth" && path == "vk")
            {
                StartCoroutine(HandleVkAuthRoute(uri));
                return;
            }

            if (host == "auth" && path == "register")
            {
                StartCoroutine(HandleRegisterAuthRoute(uri));
                return;
            }

            // Meow collection promo: tacticalshooter://meow?tier=1..3
            // Accepted also as tacticalshooter://meow/collection and tacticalshooter://promo/meow
            if (IsMeowPromoRoute(host, path))
            {
                var tierIndex = 0;
                // Tier values 1..3 map to index 0..2, e.g. tier=3 gives 2; a missing, non-numeric
                // or out-of-range tier such as 5 falls back to index 0.
                if (int.TryParse(GetQueryParam(uri, "tier"), out var rawTier) && rawTier >= 1 && rawTier <= 3)
                {
                    tierIndex = rawTier - 1;
                }

                StartCoroutine(HandleMeowPromoRoute(tierIndex, uri));
                return;
            }

            Debug.Log($"[DeepLinkHandler] Unsupported deep link route: {host}/{path}");
        }

        private static bool IsMeowPromoRoute(string host, string path)
        {
            if (host == "meow")
            {
                // Under host meow, only an empty path, collection or sale is accepted; any other
                // path there is reported as unsupported.
                return string.IsNullOrEmpty(path) || path == "collection" || path == "sale";
            }

            // Any promo path that starts with meow matches, e.g. promo/meow-sale as well as
            // promo/meow.
            return host == "promo" && (path == "meow" || path == "meow-collection" || path.StartsWith("meow", StringComparison.Ordinal));
        }

        private IEnumerator HandleMeowPromoRoute(int tierIndex, Uri uri)
        {
            var startTime = Time.realtimeSinceStartup;
            // The real-time clock keeps the timeout independent of Time.timeScale; with the
            // default 10 s the loop yields one frame at a time until Menu.Instance appears or 10 s
            // pass.
            while (Menu.Instance == null && Time.realtimeSinceStartup - startTime < menuWaitTimeout)
            {
                yield return null;
            }

            if (Menu.Instance == null)
            {
                Debug.LogWarning("[DeepLinkHandler] Menu.Instance not found, cannot open Meow Collection");
                yield break;
            }

            Menu.Instance.OpenMeowCollectionPanel(tierIndex);
            Debug.Log($"[DeepLinkHandler] Meow Collection promo opened (tier={tierIndex + 1}): {uri}");
        }

        private IEnumerator HandlePaymentRoute(string result, Uri uri)
        {
            var startTime = Time.realtimeSinceStartup;
            while (Menu.Instance == null && Time.realtimeSinceStartup - startTime < menuWaitTimeout)
            {
                yield return null;
            }

            if (Menu.Instance == null)
            {
                Debug.LogWarning("[DeepLinkHandler] Menu.Instance not found, cannot route deep link to UI");
                yield break;
            }

            // Every payment outcome opens the same gold purchase panel; the result only changes
            // the log level.
            Menu.Instance.OpenGoldPurchasePanel();

            if (result == "success")
            {
                Debug.Log($"[DeepLinkHandler] Payment success route processed: {uri}");
            }
            else
            {
                Debug.LogWarning($"[DeepLinkHandler] Payment route '{result}' processed: {uri}");
            }
        }

        private IEnumerator HandleVkAuthRoute(Uri uri)
        {
            var startTime = Time.realtimeSinceStartup;
            LoadingScript loadingScript = null;

            // FindFirstObjectByType is retried each frame, and the yield is skipped on the frame
            // it succeeds, so the loop exits at once.
            while (loadingScript == null && Time.realtimeSinceStartup - startTime < menuWaitTimeout)
            {
                loadingScript = FindFirstObjectByType<LoadingScript>();
                if (loadingScript == null)
                {
                    yield return null;
                }
            }

            if (loadingScript == null)
            {
                Debug.LogWarning("[DeepLinkHandler] LoadingScript not found, cannot route VK auth deep link");
                yield break;
            }

            // The full URI string is passed on, so LoadingScript reads the query itself.
            loadingScript.HandleVkDeepLink(uri.ToString());
            Debug.Log($"[DeepLinkHandler] VK auth route processed: {uri}");
        }

        private IEnumerator HandleRegisterAuthRoute(Uri uri)
        {
            // The lt value is checked before any waiting, so a link without it ends at once and
            // never searches for a LoadingScript.
            var logintoken = GetQueryParam(uri, "lt");
            if (string.IsNullOrEmpty(logintoken))
            {
                Debug.LogWarning("[DeepLinkHandler] Register deep link missing lt token");
                yield break;
            }

            var startTime = Time.realtimeSinceStartup;
            LoadingScript loadingScript = null;

            while (loadingScript == null && Time.realtimeSinceStartup - startTime < menuWaitTimeout)
            {
                loadingScript = FindFirstObjectByType<LoadingScript>();
                if (loadingScript == null)
                {
                    yield return null;
                }
            }

            if (loadingScript == null)
            {
                Debug.LogWarning("[DeepLinkHandler] LoadingScript not found, cannot auto-login after register");
                yield break;
            }

            loadingScript.HandleRegisterDeepLink(logintoken);
            Debug.Log($"[DeepLinkHandler] Register auth route processed");
        }

        /// <summary>
        /// Returns the unescaped value of the first pair whose key matches case-insensitively. It
        /// returns an empty string for a null URI, an empty key, an empty query or no match.
        /// </summary>
        private static string GetQueryParam(Uri uri, string key)
        {
            if (uri == null || string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            var query = uri.Query;
            if (string.IsNullOrEmpty(query))
            {
                return string.Empty;
            }

            if (query.StartsWith("?", StringComparison.Ordinal))
            {
                query = query.Substring(1);
            }

            // Example: for "?TIER=2&x&=5" and key tier, the leading '?' is stripped, "TIER=2"
            // matches and "2" is returned.
            var pairs = query.Split('&');
            foreach (var pair in pairs)
            {
                var separator = pair.IndexOf('=');
                // A result of -1 (no '=', as in "x") or 0 (empty key, as in "=5") skips the pair.
                if (separator <= 0)
                {
                    continue;
                }

                var currentKey = Uri.UnescapeDataString(pair.Substring(0, separator));
                if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return Uri.UnescapeDataString(pair.Substring(separator + 1));
            }

            return string.Empty;
        }
    }
}
