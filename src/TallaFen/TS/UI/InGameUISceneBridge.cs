/*
 * Loads the InGameUI scene additively and waits, within timeouts, until InGameUI.instance is set.
 * The bookkeeping is static and shared by all callers: _loading stops a second load from starting,
 * while _loaded and _loadedSceneName record the scene believed to be loaded.
 * EnsureInGameUISceneLoaded starts the load, and its completion callback activates the scene's
 * root objects and looks up InGameUI. The coroutine variant also waits for the load and for the
 * instance, then leaves only one EventSystem active. UnloadIfLoaded and ResetLoadedState clear the
 * flags when the scene is no longer loaded.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TallaFen.TS.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Мост для UI-сцены: аддитивно загружает её и дожидается инициализации InGameUI.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class InGameUISceneBridge : MonoBehaviour
    {
        public static InGameUISceneBridge Instance { get; private set; }

        public const string DefaultSceneName = "InGameUICanvas";

        [SerializeField] private string ingameUISceneName = DefaultSceneName;

        private static bool _loading;
        private static bool _loaded;
        private static string _loadedSceneName;

        /// <summary>
        /// A duplicate bridge destroys only its own component, not its GameObject. The surviving
        /// one sets _loaded to the configured name, or to the default when that is empty, without
        /// checking that the scene is actually loaded.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            _loaded = true;
            _loadedSceneName = string.IsNullOrEmpty(ingameUISceneName) ? DefaultSceneName : ingameUISceneName;
        }

        /// <summary>
        /// The static flags are cleared only when the recorded scene is really gone, so destroying
        /// the bridge while its scene stays loaded keeps _loaded true.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;

                if (!IsSceneLoaded(_loadedSceneName))
                {
                    _loaded = false;
                    _loadedSceneName = null;
                }
            }
        }

        /// <summary>
        /// Clears the in-progress flag unconditionally; with no recorded name it checks the default
        /// scene.
        /// </summary>
        public static void ResetLoadedState()
        {
            _loading = false;

            if (!IsSceneLoaded(_loadedSceneName ?? DefaultSceneName))
            {
                _loaded = false;
                _loadedSceneName = null;
            }
        }

        /// <summary>
        /// The flags go back to unloaded as soon as the async unload starts, before it completes; a
        /// null or empty name falls back to the default scene.
        /// </summary>
        public static void UnloadIfLoaded(string sceneName = "InGameUICanvas")
        {
            _loading = false;

            if (string.IsNullOrEmpty(sceneName))
                sceneName = DefaultSceneName;

            if (!IsSceneLoaded(sceneName))
            {
                _loaded = false;
                _loadedSceneName = null;
                return;
            }

            Scene scene = SceneManager.GetSceneByName(sceneName);
            Debug.Log($"[fix_room] InGameUISceneBridge.UnloadIfLoaded: '{sceneName}'");
            SceneManager.UnloadSceneAsync(scene);
            _loaded = false;
            _loadedSceneName = null;
        }

        /// <summary>
        /// GetSceneByName returns an invalid Scene for unknown names, so IsValid filters those out,
        /// and isLoaded excludes a scene that is still loading.
        /// </summary>
        public static bool IsSceneLoaded(string sceneName = "InGameUICanvas")
        {
            if (string.IsNullOrEmpty(sceneName)) return false;

            Scene s = SceneManager.GetSceneByName(sceneName);
            return s.IsValid() && s.isLoaded;
        }

        public static void EnsureInGameUISceneLoaded(string sceneName = "InGameUICanvas")
        {
            if (string.IsNullOrEmpty(sceneName))
                sceneName = DefaultSceneName;

            if (IsSceneLoaded(sceneName))
            {
                _loaded = true;
                _loadedSceneName = sceneName;
                return;
            }

            // If a load is already running, nothing happens and the caller gets no signal; callers
            // have to poll, as the coroutine below does.
            if (_loading) return;

            _loading = true;
            AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            // When LoadSceneAsync gives back null, _loading is reset so that a later call can try
            // again.
            if (op == null)
            {
                _loading = false;
                Debug.LogError($"[InGameUI] Не удалось загрузить сцену '{sceneName}'. Проверьте Build Settings.");
                return;
            }

            op.completed += _ =>
            {
                _loading = false;
                _loaded = true;
                _loadedSceneName = sceneName;
                WakeSceneRootObjects(sceneName);

                // The instance is found by search only if InGameUI's own startup has not already
                // assigned it.
                if (InGameUI.instance == null)
                    InGameUI.instance = UnityEngine.Object.FindAnyObjectByType<InGameUI>();

                if (InGameUI.instance == null)
                    Debug.LogWarning($"[InGameUI] Сцена '{sceneName}' загружена, но InGameUI.instance ещё null.");
                else
                    Debug.Log($"[InGameUI] Сцена '{sceneName}' загружена, InGameUI готов.");
            };
        }

        /// <summary>
        /// Only root objects whose own activeSelf is false are switched on; children keep their own
        /// active flags.
        /// </summary>
        private static void WakeSceneRootObjects(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return;

            Scene scene = SceneManager.GetSceneByName(sceneName);
            if (!scene.IsValid() || !scene.isLoaded) return;

            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (root != null && !root.activeSelf)
                    root.SetActive(true);
            }
        }

        /// <summary>
        /// Runs three waits in a row, each capped at uiTimeoutSec of unscaled time so they still
        /// advance while timeScale is 0: first for _loading to clear, then for the scene to load,
        /// then for InGameUI.instance. In the worst case this takes about three timeouts, 45 s at
        /// the default of 15. A timeout only logs an error, and the EventSystem cleanup still runs.
        /// </summary>
        public static System.Collections.IEnumerator EnsureInGameUISceneLoadedCoroutine(
            string sceneName = "InGameUICanvas",
            float uiTimeoutSec = 15f)
        {
            if (string.IsNullOrEmpty(sceneName))
                sceneName = DefaultSceneName;

            if (!IsSceneLoaded(sceneName))
            {
                EnsureInGameUISceneLoaded(sceneName);

                float loadTimeout = 0f;
                while (_loading && loadTimeout < uiTimeoutSec)
                {
                    loadTimeout += Time.unscaledDeltaTime;
                    yield return null;
                }

                float sceneTimeout = 0f;
                while (!IsSceneLoaded(sceneName) && sceneTimeout < uiTimeoutSec)
                {
                    sceneTimeout += Time.unscaledDeltaTime;
                    yield return null;
                }
            }
            else
            {
                // An already loaded scene still gets its flags recorded and its root objects
                // re-activated, in case they were switched off.
                _loaded = true;
                _loadedSceneName = sceneName;
                WakeSceneRootObjects(sceneName);
            }

            float uiTimeout = 0f;
            while (InGameUI.instance == null && uiTimeout < uiTimeoutSec)
            {
                uiTimeout += Time.unscaledDeltaTime;

                // Если InGameUI уже есть в сцене, но instance ещё не назначен,
                // находим его напрямую.
                if (InGameUI.instance == null)
                {
                    InGameUI.instance = UnityEngine.Object.FindAnyObjectByType<InGameUI>();
                }

                yield return null;
            }

            if (InGameUI.instance == null)
            {
                Debug.LogError($"[InGameUI] InGameUI.instance не инициализировался за {uiTimeoutSec}s после загрузки '{sceneName}'.");
            }
            EnsureSingleEventSystem();
        }

        /// <summary>
        /// When there is more than one EventSystem, the first one found in the scene named
        /// DefaultSceneName is kept, whatever scene name the caller used, or otherwise the first in
        /// the array. Every other EventSystem has its whole GameObject deactivated.
        /// </summary>
        private static void EnsureSingleEventSystem()
        {
            EventSystem[] systems = UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
            if (systems == null || systems.Length <= 1) return;

            EventSystem keep = null;
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null) continue;
                if (systems[i].gameObject.scene.name == DefaultSceneName)
                {
                    keep = systems[i];
                    break;
                }
            }

            if (keep == null) keep = systems[0];

            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null || systems[i] == keep) continue;
                systems[i].gameObject.SetActive(false);
            }
        }
    }
}
