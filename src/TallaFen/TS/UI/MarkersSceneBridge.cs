/*
 * Loads the additive scene at most once per loaded instance: Awake keeps a single live instance
 * and destroys duplicates, the loading and loaded flags turn repeated requests into no-ops, and a
 * scene already present is just marked loaded. After an asynchronous load finishes, the
 * WorldMarkersManager found there is reset via InvalidateAfterRespawn, or a warning is logged if
 * it is absent.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Загружает сцену Markers аддитивно и подготавливает
    /// WorldMarkersManager после загрузки.
    /// </summary>
    public class MarkersSceneBridge : MonoBehaviour
    {
        [SerializeField] private string markersSceneName = "Markers";
        [SerializeField] private bool loadOnStart = true;

        public static MarkersSceneBridge Instance { get; private set; }

        /// <summary>
        /// Set while the async load runs so a second request in that window does not start another
        /// load.
        /// </summary>
        private bool _loading;
        private bool _loaded;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            if (loadOnStart)
                EnsureMarkersSceneLoaded();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Гарантировать загрузку сцены Markers (безопасно вызывать многократно).</summary>
        public void EnsureMarkersSceneLoaded()
        {
            if (_loaded || _loading) return;
            if (string.IsNullOrEmpty(markersSceneName)) return;

            // A scene loaded by some other path counts as loaded, and no reset of the manager
            // happens in that case.
            var existing = SceneManager.GetSceneByName(markersSceneName);
            if (existing.IsValid() && existing.isLoaded)
            {
                _loaded = true;
                return;
            }

            _loading = true;
            var op = SceneManager.LoadSceneAsync(markersSceneName, LoadSceneMode.Additive);
            if (op != null)
            {
                // Runs once the load finishes; only then is the manager looked up, since its
                // objects do not exist earlier.
                op.completed += _ =>
                {
                    _loading = false;
                    _loaded = true;

                    var wm = WorldMarkersManager.FindInMarkersScene();
                    if (wm == null)
                    {
                        Debug.LogWarning("[Markers] Сцена '" + markersSceneName + "' загружена, но WorldMarkersManager не найден.");
                        return;
                    }
                    Debug.Log("[Markers] Сцена '" + markersSceneName + "' + WorldMarkersManager готовы.");
                    wm.InvalidateAfterRespawn();
                };
            }
        }
    }
}
