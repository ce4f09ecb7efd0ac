/*
 * Lets a player pick an image on the device, upload it to a profile server as either the full
 * profile background or the smaller mini background, remove it, and preview the current state of
 * both. Button listeners wired in Start lead into coroutines. Picking a file starts an upload, and
 * a successful upload ends by reloading both previews, as opening the dialog also does. Each load
 * reads the server state for one kind, then shows the downloaded image at full opacity or falls
 * back to a dimmed default texture, with a status text for each kind. All loads share one texture
 * dictionary, and the fallbacks depend on textures captured in Awake before Start replaces them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.Profile
{
    public sealed class ProfileBackgroundCustomizationController : MonoBehaviour
    {
        /// <summary>
        /// Root of the dialog. Its active state is what IsDialogOpen and TryHandleBackButton test,
        /// and opening it starts a reload of both previews.
        /// </summary>
        [SerializeField] private GameObject fonsProfileSelectDialog = null;
        [SerializeField] private Button openFonsDialogButton = null;
        [SerializeField] private Button closeFonsDialogButton = null;
        /// <summary>
        /// Whatever texture these previews hold in the scene before Awake becomes the fallback when
        /// the matching default field below is left unassigned.
        /// </summary>
        [SerializeField] private RawImage currentProfileBackgroundImage = null;
        [SerializeField] private RawImage currentMiniBackgroundImage = null;
        [SerializeField] private Text currentBackgroundStatusText = null;
        [SerializeField] private Text currentMiniStatusText = null;
        /// <summary>
        /// Preferred fallback textures. When they are null, GetDefaultProfileBackground and
        /// GetDefaultMiniBackground return the texture the preview held at Awake.
        /// </summary>
        [SerializeField] private Texture defaultProfileBackground = null;
        [SerializeField] private Texture defaultMiniProfileBackground = null;
        [SerializeField] private Button selectProfileFonButton = null;
        [SerializeField] private Button selectMiniFonButton = null;
        [SerializeField] private Button removeProfileFonButton = null;
        [SerializeField] private Button removeMiniFonButton = null;

        /// <summary>
        /// Captured in Awake, before Start overwrites the previews with defaults. Without this
        /// capture an unassigned default field would leave nothing to fall back to.
        /// </summary>
        private Texture initialProfileBackground = null;
        private Texture initialMiniBackground = null;
        /// <summary>
        /// Maps the string returned by UnifiedImageCache.AddVersionToUrl to its downloaded texture.
        /// Entries are only added, so a URL loaded once is shown again without a request, while a
        /// changed version gives a new key and a new download.
        /// </summary>
        private readonly Dictionary<string, Texture2D> backgroundTextureCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Tests activeSelf, so a dialog whose own object is active still counts as open even if a
        /// parent is inactive.
        /// </summary>
        public bool IsDialogOpen
        {
            get { return fonsProfileSelectDialog != null && fonsProfileSelectDialog.activeSelf; }
        }

        public bool IsOpenButtonVisible
        {
            get { return openFonsDialogButton != null && openFonsDialogButton.gameObject.activeSelf; }
        }

        /// <summary>
        /// With no open button assigned the call does nothing, and IsOpenButtonVisible stays false.
        /// </summary>
        public void SetOpenButtonVisible(bool visible)
        {
            if (openFonsDialogButton != null)
            {
                openFonsDialogButton.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Runs before Start, so the textures read here are the ones set in the scene, not the
        /// defaults Start assigns.
        /// </summary>
        private void Awake()
        {
            initialProfileBackground = currentProfileBackgroundImage != null ? currentProfileBackgroundImage.texture : null;
            initialMiniBackground = currentMiniBackgroundImage != null ? currentMiniBackgroundImage.texture : null;
        }

        /// <summary>
        /// Each listener is added only if its button is assigned. Missing buttons are skipped
        /// without a log entry.
        /// </summary>
        private void Start()
        {
            if (openFonsDialogButton != null)
            {
                openFonsDialogButton.onClick.AddListener(OpenFonsProfileSelectDialog);
            }

            if (closeFonsDialogButton != null)
            {
                closeFonsDialogButton.onClick.AddListener(CloseFonsProfileSelectDialog);
            }

            if (selectProfileFonButton != null)
            {
                selectProfileFonButton.onClick.AddListener(OpenProfileBackgroundPicker);
            }

            if (selectMiniFonButton != null)
            {
                selectMiniFonButton.onClick.AddListener(OpenMiniBackgroundPicker);
            }

            if (removeProfileFonButton != null)
            {
                removeProfileFonButton.onClick.AddListener(RemoveProfileBackground);
            }

            if (removeMiniFonButton != null)
            {
                removeMiniFonButton.onClick.AddListener(RemoveMiniBackground);
            }

            // Both previews start dimmed on their defaults until a load from the server replaces
            // them.
            SetDefaultPreview(currentProfileBackgroundImage, GetDefaultProfileBackground());
            SetDefaultPreview(currentMiniBackgroundImage, GetDefaultMiniBackground());
        }

        /// <summary>
        /// Returns true when the back press was used to close the dialog, and false when the dialog
        /// was already closed so the caller can handle the press itself.
        /// </summary>
        public bool TryHandleBackButton()
        {
            if (!IsDialogOpen)
            {
                return false;
            }

            CloseFonsProfileSelectDialog();
            return true;
        }

        /// <summary>
        /// If the root is unassigned this only logs, and no reload starts.
        /// </summary>
        public void OpenFonsProfileSelectDialog()
        {
            if (fonsProfileSelectDialog == null)
            {
                Debug.LogError("[ProfileBackgroundCustomization] Dialog root is not assigned.", this);
                return;
            }

            fonsProfileSelectDialog.SetActive(true);
            StartCoroutine(LoadCurrentFonsInDialog());
        }

        public void CloseFonsProfileSelectDialog()
        {
            if (fonsProfileSelectDialog != null)
            {
                fonsProfileSelectDialog.SetActive(false);
            }
        }

        /// <summary>
        /// The picker callback can give a null or empty path when nothing is chosen, and then no
        /// upload starts.
        /// </summary>
        private void OpenProfileBackgroundPicker()
        {
            ImagePickerUtility.PickImage(path =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    StartCoroutine(UploadBackground(path, false));
                }
            });
        }

        private void OpenMiniBackgroundPicker()
        {
            ImagePickerUtility.PickImage(path =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    StartCoroutine(UploadBackground(path, true));
                }
            });
        }

        /// <summary>
        /// Each early exit writes a status to the text of the chosen kind and stops. Nothing is
        /// sent until the manager, file read, format and token checks have all passed.
        /// </summary>
        private IEnumerator UploadBackground(string filePath, bool mini)
        {
            ProfileManager manager = ProfileManager.instance;
            if (manager == null)
            {
                Debug.LogError("[ProfileBackgroundCustomization] ProfileManager is not initialized.", this);
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка: профиль не загружен");
                yield break;
            }

            byte[] fileBytes;
            // Only IO and access errors are caught here. The whole file is read into memory and
            // sent as the raw request body.
            try
            {
                fileBytes = File.ReadAllBytes(filePath);
            }
            catch (IOException exception)
            {
                Debug.LogError("[ProfileBackgroundCustomization] Could not read selected image: " + exception.Message, this);
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Не удалось прочитать изображение");
                yield break;
            }
            catch (System.UnauthorizedAccessException exception)
            {
                Debug.LogError("[ProfileBackgroundCustomization] Access denied for selected image: " + exception.Message, this);
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Нет доступа к изображению");
                yield break;
            }

            // The extension is lowercased first, so "photo.JPG" gives ".jpg" and maps to
            // image/jpeg. ".gif", or a path with no extension, gives null.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            string contentType = extension == ".png"
                ? "image/png"
                : extension == ".jpg" || extension == ".jpeg"
                    ? "image/jpeg"
                    : extension == ".webp"
                        ? "image/webp"
                        : null;

            // An unsupported format stops before any request and writes no log entry.
            if (contentType == null)
            {
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Формат изображения не поддерживается");
                yield break;
            }

            string sessionToken = SessionManager.SessionToken;
            if (string.IsNullOrEmpty(sessionToken))
            {
                Debug.LogError("[ProfileBackgroundCustomization] Session token is missing.", this);
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка авторизации");
                yield break;
            }

            string kind = mini ? "mini" : "profile";
            // Same endpoint shape as BuildBackgroundEndpoint: the kind "mini" or "profile", then
            // the user id as a query value.
            string url = "https://vps.profile-server.example:8888/api/profile-background/" + kind + "?userId=" + manager.userId;

            SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Загружаем...");

            // The user id is sent both in the query and in the X-User-Id header, alongside the
            // bearer token.
            using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(fileBytes);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", contentType);
                request.SetRequestHeader("X-User-Id", manager.userId.ToString());
                request.SetRequestHeader("Authorization", "Bearer " + sessionToken);

                yield return request.SendWebRequest();

                // Transport and HTTP errors end up here, and the response body, if any, is logged
                // with the response code.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError(
                        "[ProfileBackgroundCustomization] Upload failed (" +
                        request.responseCode + "): " +
                        request.error + ". Response: " + request.downloadHandler?.text,
                        this);
                    SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка загрузки");
                    yield break;
                }

                BackgroundUploadResult result;
                // JsonUtility throws ArgumentException on malformed JSON. Catching it turns that
                // case into a server-response status instead of an exception leaving the
                // coroutine.
                try
                {
                    result = JsonUtility.FromJson<BackgroundUploadResult>(request.downloadHandler.text);
                }
                catch (System.ArgumentException exception)
                {
                    Debug.LogError("[ProfileBackgroundCustomization] Invalid upload response: " + exception.Message, this);
                    SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка ответа сервера");
                    yield break;
                }

                // A body that parses but has a status other than "success" is treated as a
                // rejection. The server's message is shown if it is non-empty, otherwise a generic
                // upload error, and either way it passes through localization in SetStatus.
                if (result == null || result.status != "success")
                {
                    string message = result != null && !string.IsNullOrEmpty(result.message) ? result.message : "Ошибка загрузки";
                    Debug.LogError("[ProfileBackgroundCustomization] Upload rejected: " + request.downloadHandler.text, this);
                    SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, message);
                    yield break;
                }

                Debug.Log("[ProfileBackgroundCustomization] Background uploaded: " + request.downloadHandler.text, this);
            }

            // Reached only after a successful upload. After a half-second pause both previews are
            // reloaded, and this coroutine ends only when that reload does.
            yield return new WaitForSeconds(0.5f);
            yield return StartCoroutine(LoadCurrentFonsInDialog());
        }

        /// <summary>
        /// Resets both previews to dimmed defaults with a loading status, then loads profile and
        /// mini one after the other. The mini request starts only after the profile coroutine has
        /// finished.
        /// </summary>
        private IEnumerator LoadCurrentFonsInDialog()
        {
            ProfileManager manager = ProfileManager.instance;
            if (manager == null)
            {
                Debug.LogError("[ProfileBackgroundCustomization] ProfileManager is not initialized.", this);
                SetStatus(currentBackgroundStatusText, "Ошибка загрузки");
                SetStatus(currentMiniStatusText, "Ошибка загрузки");
                yield break;
            }

            SetDefaultPreview(currentProfileBackgroundImage, GetDefaultProfileBackground());
            SetDefaultPreview(currentMiniBackgroundImage, GetDefaultMiniBackground());
            SetStatus(currentBackgroundStatusText, "Загружаем...");
            SetStatus(currentMiniStatusText, "Загружаем...");

            yield return StartCoroutine(LoadBackgroundState(BuildBackgroundEndpoint(manager.userId, false), false));
            yield return StartCoroutine(LoadBackgroundState(BuildBackgroundEndpoint(manager.userId, true), true));
        }

        /// <summary>
        /// Disabled, or enabled with no URL, gives the dimmed default. A failed image download also
        /// gives it. Only a downloaded image is shown at full opacity.
        /// </summary>
        private IEnumerator LoadBackgroundState(string url, bool mini)
        {
            Text statusText = mini ? currentMiniStatusText : currentBackgroundStatusText;
            RawImage previewImage = mini ? currentMiniBackgroundImage : currentProfileBackgroundImage;
            Texture defaultTexture = mini ? GetDefaultMiniBackground() : GetDefaultProfileBackground();

            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError("[ProfileBackgroundCustomization] Profile server URL is not configured.", this);
                SetStatus(statusText, "Ошибка загрузки");
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError(
                        "[ProfileBackgroundCustomization] Could not load current background (" +
                        request.responseCode + "): " +
                        request.error + ". Response: " + request.downloadHandler?.text,
                        this);
                    SetStatus(statusText, "Не удалось загрузить");
                    yield break;
                }

                UserBackgroundData data;
                try
                {
                    data = JsonUtility.FromJson<UserBackgroundData>(request.downloadHandler.text);
                }
                catch (System.ArgumentException exception)
                {
                    Debug.LogError("[ProfileBackgroundCustomization] Invalid background response: " + exception.Message, this);
                    SetStatus(statusText, "Ошибка ответа сервера");
                    yield break;
                }

                // A non-empty error field counts as a failure even when the request itself
                // succeeded.
                if (data == null || !string.IsNullOrEmpty(data.error))
                {
                    Debug.LogError("[ProfileBackgroundCustomization] Background endpoint returned an error: " + request.downloadHandler.text, this);
                    SetStatus(statusText, "Ошибка ответа сервера");
                    yield break;
                }

                // Fields are chosen by kind: mini reads fonMINI_url, mini_profile_bg_version and
                // fonMINIOn, while profile reads fon_url, profile_bg_version and fonOn. A missing
                // version becomes 0, and a flag counts as on only when it equals the string "1".
                string backgroundUrl = mini ? data?.fonMINI_url : data?.fon_url;
                int version = mini ? (data?.mini_profile_bg_version ?? 0) : (data?.profile_bg_version ?? 0);
                bool enabled = mini
                    ? (data != null && data.fonMINIOn == "1")
                    : (data != null && data.fonOn == "1");

                // For example, fonOn "1" with an empty fon_url, or fonOn "0" with a URL, both end
                // here with the default texture and the disabled status.
                if (!enabled || string.IsNullOrEmpty(backgroundUrl))
                {
                    SetDefaultPreview(previewImage, defaultTexture);
                    SetStatus(statusText, mini ? "Фон мини отключен" : "Фон профиля отключен");
                    yield break;
                }

                // Set by the callback, which LoadAndSetBackgroundImage invokes on every path
                // before it ends, so the value is valid once the yield returns.
                bool imageLoaded = false;
                yield return StartCoroutine(LoadAndSetBackgroundImage(
                    UnifiedImageCache.AddVersionToUrl(backgroundUrl, version),
                    previewImage,
                    mini,
                    loaded => imageLoaded = loaded));

                if (!imageLoaded)
                {
                    SetDefaultPreview(previewImage, defaultTexture);
                    SetStatus(statusText, "Не удалось загрузить изображение");
                    yield break;
                }

                // The only path that restores full opacity. Every fallback leaves the preview at
                // the dimmed alpha set by SetDefaultPreview.
                SetImageAlpha(previewImage, 1f);
                SetStatus(statusText, mini ? "Фон мини включен" : "Фон профиля включен");
            }
        }

        private void RemoveProfileBackground()
        {
            StartCoroutine(RemoveBackground(false));
        }

        private void RemoveMiniBackground()
        {
            StartCoroutine(RemoveBackground(true));
        }

        /// <summary>
        /// Sends DELETE to the same endpoint used for loading. Without a manager it only logs and
        /// leaves the status untouched. On success it resets the preview locally without asking the
        /// server for the new state.
        /// </summary>
        private IEnumerator RemoveBackground(bool mini)
        {
            ProfileManager manager = ProfileManager.instance;
            if (manager == null)
            {
                Debug.LogError("[ProfileBackgroundCustomization] ProfileManager is not initialized.", this);
                yield break;
            }

            string sessionToken = SessionManager.SessionToken;
            if (string.IsNullOrEmpty(sessionToken))
            {
                Debug.LogError("[ProfileBackgroundCustomization] Session token is missing.", this);
                SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка удаления");
                yield break;
            }

            string url = BuildBackgroundEndpoint(manager.userId, mini);
            using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbDELETE))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("X-User-Id", manager.userId.ToString());
                request.SetRequestHeader("Authorization", "Bearer " + sessionToken);

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError(
                        "[ProfileBackgroundCustomization] Remove failed (" +
                        request.responseCode + "): " +
                        request.error + ". Response: " + request.downloadHandler?.text,
                        this);
                    SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Ошибка удаления");
                    yield break;
                }
            }

            Debug.Log(mini
                ? "[ProfileBackgroundCustomization] Mini background removed."
                : "[ProfileBackgroundCustomization] Profile background removed.", this);
            SetDefaultPreview(mini ? currentMiniBackgroundImage : currentProfileBackgroundImage, mini ? GetDefaultMiniBackground() : GetDefaultProfileBackground());
            SetStatus(mini ? currentMiniStatusText : currentBackgroundStatusText, "Отключен");
        }

        /// <summary>
        /// Reports through completed instead of a return value, since a coroutine cannot return
        /// one. It reports false for an empty URL, a null target or a failed download. It leaves
        /// alpha to the caller.
        /// </summary>
        private IEnumerator LoadAndSetBackgroundImage(
            string url,
            RawImage targetImage,
            bool mini,
            System.Action<bool> completed)
        {
            if (string.IsNullOrEmpty(url) || targetImage == null)
            {
                completed?.Invoke(false);
                yield break;
            }

            // On a cache hit the stored texture is assigned and success is reported, with no
            // request and no frame delay.
            if (backgroundTextureCache.TryGetValue(url, out Texture2D cached))
            {
                targetImage.texture = cached;
                completed?.Invoke(true);
                yield break;
            }

            Texture2D texture = null;
            // The prefix passed depends on the kind. The texture arrives through the callback, and
            // null means the download failed.
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                url,
                mini ? "mini_profile_bg_" : "profile_bg_",
                downloadedTexture => texture = downloadedTexture);

            if (texture == null)
            {
                Debug.LogError("[ProfileBackgroundCustomization] Could not download background image: " + url, this);
                completed?.Invoke(false);
                yield break;
            }

            // Only successful downloads are cached, so a failed URL is tried again on the next
            // load.
            backgroundTextureCache[url] = texture;
            targetImage.texture = texture;
            completed?.Invoke(true);
        }

        /// <summary>
        /// The path ends with the kind ("mini" or "profile") followed by a userId query parameter
        /// carrying the given id.
        /// </summary>
        private static string BuildBackgroundEndpoint(int userId, bool mini)
        {
            string kind = mini ? "mini" : "profile";
            return "https://vps.profile-server.example:8888/api/profile-background/" + kind + "?userId=" + userId;
        }

        /// <summary>
        /// Does nothing for a null Text. Every status string shown passes through
        /// GameLocalization.Translate, so the literals act as inputs to that call.
        /// </summary>
        private static void SetStatus(Text text, string value)
        {
            if (text != null)
            {
                text.text = GameLocalization.Translate(value);
            }
        }

        /// <summary>
        /// The inspector default wins over the scene texture captured in Awake. Both may be null,
        /// which leaves the preview with no texture.
        /// </summary>
        private Texture GetDefaultProfileBackground()
        {
            return defaultProfileBackground != null ? defaultProfileBackground : initialProfileBackground;
        }

        private Texture GetDefaultMiniBackground()
        {
            return defaultMiniProfileBackground != null ? defaultMiniProfileBackground : initialMiniBackground;
        }

        /// <summary>
        /// The 0.51 alpha marks the fallback state. Only the success path in LoadBackgroundState
        /// raises it back to 1.
        /// </summary>
        private static void SetDefaultPreview(RawImage image, Texture texture)
        {
            if (image == null)
            {
                return;
            }

            image.texture = texture;
            SetImageAlpha(image, 0.51f);
        }

        /// <summary>
        /// Changes only alpha by copying the color and writing it back, since Color is a struct and
        /// image.color returns a copy.
        /// </summary>
        private static void SetImageAlpha(RawImage image, float alpha)
        {
            if (image == null)
            {
                return;
            }

            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }

        /// <summary>
        /// JsonUtility fills these fields by name. Fields missing from the response keep their
        /// empty-string values, so a body without a status is treated as rejected.
        /// </summary>
        [System.Serializable]
        private sealed class BackgroundUploadResult
        {
            public string status = string.Empty;
            public string message = string.Empty;
        }
    }
}
