/*
 * Shows a single weapon skin in an additively loaded "Inspect" scene and lets the player turn it
 * by drag before it eases back to rest. The static ShowSkin stores a template index in static
 * pending fields and loads the scene. Awake in the loaded scene reads that index, resolves the
 * Skin through SetupSkin, spawns the weapon under a pivot root, fills the UI, and builds its own
 * camera and light. Update runs a one-time 90° intro turn, then drag input with clamped yaw and
 * pitch, then a smoothstep return to the rest pose, and handles the back key. Going back restores
 * the canvases that Start hid, destroys the spawned objects and unloads the scene.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using System.Collections.Generic;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Contains the Weapon in this scene
    /// Sets up inspected weapon from the saved SkinID
    /// Back button returns to main menu
    /// </summary>
    public class InspectController : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the first InspectController to run Awake; any later one destroys its own
        /// GameObject there and returns.
        /// </summary>
        public static InspectController instance;
        /// <summary>
        /// Static, so it carries the chosen skin across the scene load: ShowSkin writes it and
        /// Awake reads it and resets it; -1 means nothing is pending.
        /// </summary>
        private static int pendingSkinID = -1;
        /// <summary>
        /// Tells SetupSkin how to read the pending id: true means an index into Inventory.skins,
        /// false means a key into skinsInInventory. ShowSkin always sets it to true.
        /// </summary>
        private static bool pendingFromMarketplace = false;

        /// <summary>
        /// Scales pointer movement into rotation input; on desktop a 10 px mouse move gives 10 × 2
        /// × 0.1 = 2 before smoothing.
        /// </summary>
        public float rotationSpeed = 2f;
        public float spawnDistance = 2.5f; // Расстояние от камеры для спавна
        /// <summary>
        /// Touch deltas are scaled by rotationSpeed times this value, so a 30 px swipe with the
        /// defaults gives 30 × 2 × 0.1 = 6.
        /// </summary>
        public float mobileSensitivityMultiplier = 0.1f; // Дополнительный множитель для мобильных
        /// <summary>
        /// Turned into the SmoothDamp time as 1 / max(1, value): 10 gives 0.1 s, and anything below
        /// 1 gives 1 s.
        /// </summary>
        public float lookSmoothing = 10f;
        /// <summary>
        /// Caps the length of one scaled touch delta: a scaled (15, 20) has length 25 and is cut to
        /// (7.2, 9.6).
        /// </summary>
        public float maxMobileDelta = 12f; // Ограничение отдельных screen-space скачков на мобильных
        /// <summary>
        /// Length in seconds of the ease back to rest; UpdateRotationReturn divides by it, and the
        /// Min attribute keeps inspector values at or above 0.01.
        /// </summary>
        [SerializeField, Min(0.01f)] private float rotationReturnDuration = 0.35f; // Плавный возврат после отпускания
        /// <summary>
        /// Yaw offset from the rest pose is clamped to ±180°, so one drag can turn the gun at most
        /// half a turn either way.
        /// </summary>
        private const float MaxInspectYaw = 180f;
        /// <summary>
        /// Pitch offset is clamped to ±45° so the gun cannot be flipped over.
        /// </summary>
        private const float MaxInspectPitch = 45f;
        /// <summary>
        /// A horizontal smoothed delta of 5 changes yaw by 5 × 0.8 = 4°; vertical uses 0.5 below.
        /// </summary>
        private const float HorizontalInspectSensitivity = 0.8f;
        private const float VerticalInspectSensitivity = 0.5f;
        /// <summary>
        /// Finger id that owns the current touch drag; -1 means no finger owns it.
        /// </summary>
        private int activeTouchId = -1;
        /// <summary>
        /// World point where the model root is first placed and which the inspect camera first
        /// faces.
        /// </summary>
        private static readonly Vector3 InspectModelRootPosition = new Vector3(1.023f, 0.809f, -13.668f);

        public Image backgroundGradientImage;
        public Text skinNameText;
        public Text skinRarityText;
        public Text collectionNameText;
        public Image collectionIconImage;
        public Button backButton;
        /// <summary>
        /// Hidden in Awake, since the inspect camera draws straight to the screen instead of to a
        /// texture.
        /// </summary>
        public RawImage inspectDisplayRawImage;

        [SerializeField]
        private RectTransform rotationInputArea; // Empty block where weapon can rotate
        
        // Internal references
        private GameObject currentModel;
        /// <summary>
        /// Last mouse position, used only for desktop drags to turn absolute positions into
        /// per-frame deltas.
        /// </summary>
        private Vector2 previousPointerPosition;
        private bool isDragging = false;
        private Skin currentSkinData;
        /// <summary>
        /// Holds the fromCase flag of the last SetupSkin call.
        /// </summary>
        private bool isViewingFromCase;

        // Inspect motion state
        private bool isRotatingModel = false;
        /// <summary>
        /// Time.time when the intro turn began; Update measures the turn's progress from here.
        /// </summary>
        private float rotationStartTime = 0f;
        private const float RotationDuration = 1f; // seconds
        /// <summary>
        /// World rotation of the root captured when the intro turn ends; drag yaw is applied on top
        /// of it and the return ends exactly on it.
        /// </summary>
        private Quaternion restModelRotation;
        /// <summary>
        /// Yaw and pitch are offsets in degrees from restModelRotation, not absolute angles.
        /// </summary>
        private float inspectYaw = 0f;
        private float inspectPitch = 0f;
        /// <summary>
        /// Offsets at the moment the drag was released; the return interpolates from these to zero.
        /// </summary>
        private float returnStartYaw = 0f;
        private float returnStartPitch = 0f;
        private float returnProgress = 0f;
        private bool returningToRest = false;
        /// <summary>
        /// World center of the visible mesh bounds; it is the rotation pivot and the point the
        /// inspect camera looks at.
        /// </summary>
        private Vector3 inspectModelCenter = Vector3.zero;
        /// <summary>
        /// Renderer list cached per model so bounds are not re-collected from the hierarchy on
        /// every fit of the same model.
        /// </summary>
        private GameObject boundsModel;
        private MeshRenderer[] boundsRenderers;
        /// <summary>
        /// SmoothDamp state for drag deltas; reset on release and on spawn so a new drag does not
        /// carry old momentum.
        /// </summary>
        private Vector2 smoothedLookDelta = Vector2.zero;
        private Vector2 lookDeltaVelocity = Vector2.zero;
        
        // Camera for rendering 3D model to Inspect overlay
        private Camera mainCamera;
        private Camera inspectCamera;
        private Light inspectLight; // Добавляем свет для модели
        
        // Game manager reference
        private GameManager gameManager;
        private Transform modelRoot;
        private Canvas inspectCanvas;
        /// <summary>
        /// Every canvas that HideNonInspectCanvases disabled, paired with its enabled flag from
        /// before, so restoring brings back the exact earlier state.
        /// </summary>
        private readonly List<(Canvas canvas, bool wasEnabled)> hiddenCanvases = new List<(Canvas, bool)>();
        /// <summary>
        /// Stays -1 until SetupSkin resolves a skin; Update's visibility checks run only once it is
        /// set.
        /// </summary>
        private int currentSkinID = -1;
        /// <summary>
        /// The camera sits this far from its target along world -Z.
        /// </summary>
        private const float InspectCameraDistance = 2.8f;

        void Awake()
        {
            // Singleton
            if(instance == null)
            {
                instance = this;
            }
            else
            {
                // The duplicate returns before touching the pending fields, so they stay as they
                // were.
                Destroy(gameObject);
                return;
            }

            // Find main camera
            mainCamera = Camera.main;
            
            // Get GameManager instance
            gameManager = GameManager.instance;

            Debug.Log($"[InspectController] Awake() called. pendingSkinID={pendingSkinID}, pendingFromMarketplace={pendingFromMarketplace}");

            // Check if skin ID was saved BEFORE scene load
            if(pendingSkinID >= 0)
            {
                Debug.Log($"[InspectController] 🎯 Вызываем SetupSkin с ожидающим ID={pendingSkinID}, fromMarketplace={pendingFromMarketplace}");
                // This runs before inspectCamera is created, so the fit inside it can center the
                // pivot, but its camera placement returns early; the fit further down in Awake
                // places the camera.
                SetupSkin(pendingSkinID, pendingFromMarketplace);
                // Cleared once consumed so a later Awake does not show the same skin again unless
                // ShowSkin is called again.
                pendingSkinID = -1; // Reset
                pendingFromMarketplace = false; // Reset
            }
            else
            {
                Debug.LogWarning("[InspectController] Awake() but pendingSkinID is -1!");
            }
            
            // Create Inspect Camera to render weapon 3D model
            GameObject cameraObj = new GameObject("InspectCamera");
            // Starting pose: 2.8 units behind the anchor along -Z, giving z = -13.668 - 2.8 =
            // -16.468, looking at the anchor.
            cameraObj.transform.position = InspectModelRootPosition + new Vector3(0, 0, -InspectCameraDistance);
            cameraObj.transform.LookAt(InspectModelRootPosition);
            inspectCamera = cameraObj.AddComponent<Camera>();
            
            // Настройки для overlay режима
            inspectCamera.clearFlags = CameraClearFlags.SolidColor; // Очищаем сплошным цветом
            // A clear color with zero alpha.
            inspectCamera.backgroundColor = new Color(0, 0, 0, 0); // Прозрачный фон
            // Cameras draw in order of depth, so 1000 draws after any camera with a lower depth.
            inspectCamera.depth = 1000; // Высокий depth чтобы рендериться над основной камерой
            inspectCamera.rect = new Rect(0, 0, 1, 1); // Занимаем весь экран
            inspectCamera.nearClipPlane = 0.01f;
            inspectCamera.farClipPlane = 100f;
            // A narrow 12° field of view at 2.8 units shows a vertical span of about 2 × 2.8 × tan
            // 6° ≈ 0.59 units, enough to frame a single gun.
            inspectCamera.fieldOfView = 12f;
            inspectCamera.allowMSAA = true;
            inspectCamera.targetTexture = null; // ВАЖНО: рендерим в экран, а не в в текстуру!
            inspectCamera.enabled = true;
            
            Debug.Log($"[InspectController] Created Inspect Camera at position: {cameraObj.transform.position}, looking at: {InspectModelRootPosition}");
            
            gameObject.layer = LayerMask.NameToLayer("Default");
            // -1 sets every layer bit, so the Default layer given to the model is included.
            inspectCamera.cullingMask = -1; // Рендерим всё
            
            Debug.Log($"[InspectController] Camera cullingMask: {inspectCamera.cullingMask}");

            // The parent canvas is switched to ScreenSpaceCamera and drawn by the inspect camera;
            // its plane lies 5 units away, farther than the model's 2.8, so the gun sits between
            // the camera and the UI plane.
            inspectCanvas = GetComponentInParent<Canvas>();
            if (inspectCanvas != null)
            {
                if (inspectCanvas.renderMode != RenderMode.ScreenSpaceCamera)
                {
                    inspectCanvas.renderMode = RenderMode.ScreenSpaceCamera;
                }

                inspectCanvas.worldCamera = inspectCamera;
                inspectCanvas.planeDistance = 5f;
            }

            if (inspectDisplayRawImage != null)
            {
                // The RawImage is not used for display, since targetTexture is null.
                inspectDisplayRawImage.gameObject.SetActive(false);
            }
            
            // Create a light for better visibility
            GameObject lightObj = new GameObject("InspectLight");
            // Parented to this controller; for a directional light the position does not matter,
            // and with its default rotation it shines along +Z, the same way the camera looks.
            lightObj.transform.SetParent(transform);
            lightObj.transform.position = new Vector3(2, 2, -0.5f);
            inspectLight = lightObj.AddComponent<Light>();
            inspectLight.type = LightType.Directional;
            inspectLight.intensity = 2f; // Яркий свет для оружия
            Debug.Log("[InspectController] Created Inspect Light - яркий свет для оружия");

            if (currentModel != null)
            {
                // This is the call that places the camera around a model spawned by the SetupSkin
                // call above.
                FitModelToCamera(currentModel);
            }

            // Setup back button
            if(backButton != null)
            {
                // Both the on-screen button and the back key in Update lead to
                // OnBackButtonClicked.
                backButton.onClick.AddListener(OnBackButtonClicked);
            }

            Debug.Log("[InspectController] Initialized");
        }

        void Start()
        {
            Debug.Log("[InspectController] Started. Waiting for skin data...");
            // Runs after Awake has found inspectCanvas, so the hiding pass can leave that canvas
            // alone.
            HideNonInspectCanvases();
        }

        void Update()
        {
            // Input is read first, and HandleRotation returns on its own while the intro turn is
            // running.
            HandleRotation();

            // Плавный поворот модели
            if (isRotatingModel && modelRoot != null)
            {
                // t rises from 0 to 1 over RotationDuration; for example, 0.5 s after the spawn t
                // = 0.5 and the root is at 45° yaw.
                float t = Mathf.Clamp01((Time.time - rotationStartTime) / RotationDuration);
                float angle = 90f * t; // от 0 до 90 градусов

                // The whole local angle is overwritten each frame, so the intro always ends at
                // exactly 0, 90, 0 whatever the root held before.
                Vector3 euler = modelRoot.localEulerAngles;
                euler.x = 0f;
                euler.y = angle;
                euler.z = 0f;
                modelRoot.localEulerAngles = euler;

                if (t >= 1f)
                {
                    isRotatingModel = false;
                    // The pose at the end of the intro becomes the rest pose, and the offsets are
                    // zeroed to match it.
                    restModelRotation = modelRoot.rotation;
                    inspectYaw = 0f;
                    inspectPitch = 0f;
                    Debug.Log("[InspectController] Rotation complete");
                }
            }

            if (!isRotatingModel && modelRoot != null && currentModel != null)
            {
                // The ease back to rest runs only after the intro turn has finished.
                UpdateRotationReturn();
            }
            
            // Back button keyboard shortcut (Escape or Backspace)
            if (PlayerInputManager.BackPressedThisFrame)
            {
                Debug.Log("[InspectController] Back key pressed (Escape or Android back button)");
                OnBackButtonClicked();
                // Returns at once, so the visibility checks below do not touch objects that are
                // being destroyed.
                return;
            }
            
            // Debug: show model is visible
            if (currentModel != null && currentSkinID >= 0)
            {
                // If the camera or the model was switched off elsewhere, both are turned back on
                // every frame while a skin is shown.
                if (!inspectCamera.enabled)
                {
                    Debug.LogWarning("[InspectController] Camera is disabled!");
                    inspectCamera.enabled = true;
                }
                if (!currentModel.activeSelf)
                {
                    Debug.LogWarning("[InspectController] Model is inactive!");
                    currentModel.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Checks the template index against Inventory.skins, stores it in the pending fields and
        /// loads the Inspect scene on top of the current one; the skin is shown by that scene's
        /// Awake, not by this method.
        /// </summary>
        public static void ShowSkin(int skinID)
        {
            Debug.Log($"[InspectController] ShowSkin called with skinID={skinID}");
            
            // ВАЖНО: Всегда используем оригинальный шаблон из Inventory.skins
            // instanceID для уникальности во всей игре, но visual берем из шаблона
            if (Inventory.instance == null || Inventory.instance.skins == null)
            {
                Debug.LogError("[InspectController] Inventory or skins array is NULL!");
                return;
            }

            // An out-of-range index logs an error and returns before anything is stored or loaded.
            if (skinID < 0 || skinID >= Inventory.instance.skins.Length)
            {
                Debug.LogError($"[InspectController] Invalid skinID={skinID}. Available skins: 0-{Inventory.instance.skins.Length - 1}");
                return;
            }

            Skin skinTemplate = Inventory.instance.skins[skinID];
            
            if (skinTemplate == null)
            {
                Debug.LogError($"[InspectController] Skin template at index {skinID} is NULL!");
                return;
            }

            Debug.Log($"[InspectController] ✅ Using skin template - ID={skinID}, Name={skinTemplate.name}");

            // Сохраняем templateID (не instanceID) для SetupSkin
            Debug.Log($"[InspectController] 📦 Сохраняем pendingSkinID={skinID}, fromMarketplace=true");
            pendingSkinID = skinID;
            pendingFromMarketplace = true; // 📦 Viewing from case (marketplace)
            Debug.Log($"[InspectController] 📦 SAVED: pendingSkinID={pendingSkinID}, pendingFromMarketplace={pendingFromMarketplace}");
            // Additive loading keeps the calling scene loaded, and its canvases are then hidden by
            // Start in the new scene.
            SceneManager.LoadScene("Inspect", LoadSceneMode.Additive);
        }

        /// <summary>
        /// Called from external code to show weapon model
        /// </summary>
        /// <param name="skinID">Skin ID to display</param>
        /// <param name="fromCase">True if viewing from case (templateID), false if viewing from inventory (instanceID)</param>
        public void SetupSkin(int skinID, bool fromCase = false)
        {
            // Resolves the skin, caches it and then spawns the model before filling the UI; any
            // failed lookup logs an error and returns, leaving the previous model and UI as they
            // were.
            Debug.Log($"[InspectController] SetupSkin() called. skinID={skinID}, fromCase={fromCase}, modelRoot exists={modelRoot != null}");
            
            if (Inventory.instance == null)
            {
                Debug.LogError("[InspectController] Inventory.instance is NULL!");
                return;
            }

            Skin skin = null;
            isViewingFromCase = fromCase;
            
            // With fromCase true, the id is an index into the template array; otherwise it is a
            // key into the player's owned skins.
            if (fromCase)
            {
                // Viewing from case: skinID is templateID, use template from Inventory.skins
                if (skinID < 0 || skinID >= Inventory.instance.skins.Length)
                {
                    Debug.LogError($"[InspectController] Invalid templateID for case view: {skinID}");
                    return;
                }
                skin = Inventory.instance.skins[skinID];
                Debug.Log($"[InspectController] 📦 Viewing from case - using template skin: templateID={skinID}, skin={skin.name}");
            }
            else
            {
                // Viewing from inventory: skinID is instanceID, get player's owned skin
                if (!Inventory.instance.skinsInInventory.TryGetValue(skinID, out skin))
                {
                    Debug.LogError($"[InspectController] Could not find skin {skinID} in inventory");
                    return;
                }
                Debug.Log($"[InspectController] 👜 Viewing from inventory - instanceID={skinID}, skin={skin.name}");
            }

            if (gameManager == null)
            {
                // Fetched again here in case GameManager did not exist yet when Awake ran.
                gameManager = GameManager.instance;
                if (gameManager == null)
                {
                    Debug.LogError("[InspectController] GameManager.instance not found!");
                    return;
                }
            }

            // Set only after every lookup has succeeded, so a failed call leaves the previous id.
            currentSkinID = skinID;
            currentSkinData = skin;

            Debug.Log($"[InspectController] Setting up skin: {skin.name} (SkinID={skinID}, WeaponID={skin.weapoID}, FromCase={fromCase})");

            // Spawn weapon model in world
            SpawnWeaponModel(skinID, skin);

            // Setup UI
            SetupUI(skin);
        }

        /// <summary>
        /// Spawn weapon 3D model in world space
        /// </summary>
        private void SpawnWeaponModel(int skinID, Skin skin)
        {
            // Removes any previous model and root, builds a new root at the anchor with the weapon
            // prefab under it, strips decorations, applies the skin, recenters the pivot and
            // camera on the mesh bounds, and starts the intro turn.
            Debug.Log($"[InspectController] SpawnWeaponModel() called");

            // Ensure any old model instances are removed before spawning a new one.
            if (currentModel != null)
            {
                DestroyImmediate(currentModel);
                currentModel = null;
                Debug.Log("[InspectController] Old model destroyed immediately");
            }

            // Also cleanup the previous inspect root before creating the new one so
            // switching from a model to another model cannot leave the first one
            // behind until Unity finishes a delayed destroy.
            if (modelRoot != null)
            {
                Debug.Log($"[InspectController] WARNING: modelRoot already exists! Position: {modelRoot.position}. Destroying it.");
                DestroyImmediate(modelRoot.gameObject);
                modelRoot = null;
            }

            // Get main camera
            if (mainCamera == null)
            {
                // The main camera is only checked for here; without one the method returns before
                // anything is created.
                mainCamera = Camera.main;
                if (mainCamera == null)
                {
                    Debug.LogError("[InspectController] Main camera not found!");
                    return;
                }
            }

            // Get weapon data
            if (gameManager == null || gameManager.AllGameWeapons == null || gameManager.AllGameWeapons.Length == 0)
            {
                Debug.LogError("[InspectController] GameManager or AllGameWeapons is null!");
                return;
            }

            // weapoID has to be a valid index into AllGameWeapons, or nothing is spawned.
            if (skin.weapoID < 0 || skin.weapoID >= gameManager.AllGameWeapons.Length)
            {
                Debug.LogError($"[InspectController] Invalid weaponID: {skin.weapoID}. AllGameWeapons.Length: {gameManager.AllGameWeapons.Length}");
                return;
            }

            Weapon weapon = gameManager.AllGameWeapons[skin.weapoID];

            if (weapon == null)
            {
                Debug.LogError($"[InspectController] Weapon at index {skin.weapoID} is null!");
                return;
            }

            // Try ThirdPersonPrefab first, fallback to FirstPersonPrefab
            GameObject weaponPrefab = weapon.ThirdPersonPrefab;
            if (weaponPrefab == null)
            {
                Debug.LogWarning("[InspectController] ThirdPersonPrefab is null for weapon " + weapon.WeaponName + ", trying FirstPersonPrefab...");
                weaponPrefab = weapon.FirstPersonPrefab;
            }

            if (weaponPrefab == null)
            {
                Debug.LogError("[InspectController] Both ThirdPersonPrefab and FirstPersonPrefab are null for weapon " + weapon.WeaponName + "!");
                return;
            }

            Debug.Log("[InspectController] Spawning weapon: " + weapon.WeaponName + " at center of scene");
            Debug.Log("[InspectController] Weapon prefab: " + weaponPrefab.name + ", Skin texture: " + (skin.skinTexture != null ? "EXISTS" : "NULL"));

            Vector3 spawnPosition = new Vector3(0, 1f, 0);

            // СНАЧАЛА создаем modelRoot (контейнер для модели)
            Scene inspectScene = SceneManager.GetSceneByName("Inspect");
            modelRoot = new GameObject("InspectModelRoot").transform;
            if (inspectScene.IsValid())
            {
                SceneManager.MoveGameObjectToScene(modelRoot.gameObject, inspectScene);
            }
            Debug.Log($"[InspectController] Setting modelRoot position to: {InspectModelRootPosition}");
            // The root starts at the anchor with no rotation; the fit below later moves it to the
            // mesh center.
            modelRoot.position = InspectModelRootPosition;
            modelRoot.rotation = Quaternion.identity;
            Debug.Log($"[InspectController] modelRoot position after setting: {modelRoot.position}");
            
            // ПОТОМ создаем модель как дочерний объект modelRoot
            currentModel = Instantiate(weaponPrefab, modelRoot);
            // With zero local position and rotation and unit scale, the prefab's own pose is taken
            // relative to the root.
            currentModel.transform.localPosition = Vector3.zero; // Модель в центре контейнера
            currentModel.transform.localRotation = Quaternion.identity;
            currentModel.name = $"InspectWeapon_{skin.weapoID}_{skinID}";

            currentModel.transform.localScale = new Vector3(1f, 1f, 1f); // Оригинальный размер

            // Set layer to Default (visible in overlay canvas)
            SetLayerRecursively(currentModel, LayerMask.NameToLayer("Default"));

            Debug.Log($"[InspectController] Instantiate done! Model: {currentModel.name}, Position: {currentModel.transform.position}, Scale: {currentModel.transform.localScale}");

            // Stripping comes before fitting because the bounds skip inactive objects, so removed
            // stickers and charms do not shift the pivot.
            StripNonWeaponVisuals(currentModel);
            // Fitted once before the skin is applied and again after it, so the final pivot and
            // camera use the renderer bounds as they stand after ApplySkin.
            FitModelToCamera(currentModel);

            // Ensure model is active
            if (!currentModel.activeSelf)
            {
                currentModel.SetActive(true);
                Debug.Log("[InspectController] Activated currentModel");
            }

            // Reset inspection rotation and start smooth rotation animation
            modelRoot.localEulerAngles = Vector3.zero;
            inspectYaw = 0f;
            inspectPitch = 0f;
            isRotatingModel = true;
            returningToRest = false;
            isDragging = false;
            activeTouchId = -1;
            smoothedLookDelta = Vector2.zero;
            lookDeltaVelocity = Vector2.zero;
            rotationStartTime = Time.time;
            Debug.Log("[InspectController] Starting smooth rotation animation");

            // Debug: выводим все renderer и их материалы
            MeshRenderer[] renderers = currentModel.GetComponentsInChildren<MeshRenderer>();
            Debug.Log($"[InspectController] Found {renderers.Length} MeshRenderers in model");
            foreach (var renderer in renderers)
            {
                Debug.Log($"  - Renderer: {renderer.gameObject.name}, enabled={renderer.enabled}, material={renderer.material.name}");
            }

            // Apply skin to the spawned model
            if (skin.skinTexture != null)
            {
                // The skin is applied only when it has a texture; otherwise the prefab keeps its
                // own materials.
                WeaponSkinVisual.ApplySkin(currentModel, skin);
            }
            else
            {
                Debug.LogWarning($"[InspectController] Skin {skinID} has no skinTexture!");
            }

            FitModelToCamera(currentModel);
            Debug.Log($"[InspectController] ✓ Weapon spawned at position: {spawnPosition}");
        }

        /// <summary>
        /// Setup UI elements with skin information
        /// </summary>
        private void SetupUI(Skin skin)
        {
            // Fills each UI element on its own, logging an error for any element that is not
            // assigned and carrying on with the rest.
            Debug.Log($"[InspectController] SetupUI called for skin: {skin.name}");
            
            // Weapon name from GameManager
            string weaponName = "Unknown";
            // The name falls back to "Unknown" unless weapoID indexes a non-null weapon.
            if (gameManager != null && gameManager.AllGameWeapons != null)
            {
                if (skin.weapoID >= 0 && skin.weapoID < gameManager.AllGameWeapons.Length)
                {
                    if (gameManager.AllGameWeapons[skin.weapoID] != null)
                    {
                        weaponName = gameManager.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                }
            }

            if (skinNameText != null)
            {
                // Shows the weapon name followed by the skin name in double quotes.
                skinNameText.text = $"{weaponName} \"{skin.name}\"";
                Debug.Log($"[InspectController] Set skinNameText to: {skinNameText.text}");
            }
            else
            {
                Debug.LogError("[InspectController] skinNameText is NULL!");
            }

            if (skinRarityText != null)
            {
                // The rarity is shown as the name of its enum value.
                string rarityStr = skin.rarity.ToString();
                skinRarityText.text = rarityStr;
                
                // Set rarity color
                Color rarityColor = GetRarityColor(skin.rarity);
                skinRarityText.color = rarityColor;
                Debug.Log($"[InspectController] Set skinRarityText to: {rarityStr} with color");
            }
            else
            {
                Debug.LogError("[InspectController] skinRarityText is NULL!");
            }

            if (collectionNameText != null)
            {
                // collectionName is already a string, check for null
                string collectionName = skin.collectionName != null ? skin.collectionName : "Unknown Collection";
                collectionNameText.text = collectionName;
                Debug.Log($"[InspectController] Set collectionNameText to: {collectionName}");
            }
            else
            {
                Debug.LogError("[InspectController] collectionNameText is NULL!");
            }

            if (collectionIconImage != null)
            {
                collectionIconImage.sprite = skin.collectionIcon;
                Debug.Log($"[InspectController] Set collectionIconImage sprite");
            }
            else
            {
                Debug.LogError("[InspectController] collectionIconImage is NULL!");
            }

            // Set background gradient
            if (backgroundGradientImage != null)
            {
                Color rarityColor = GetRarityColor(skin.rarity);
                // Keeps the image's own alpha, so only the hue follows the rarity.
                rarityColor.a = backgroundGradientImage.color.a;
                backgroundGradientImage.color = rarityColor;
                Debug.Log($"[InspectController] Background set to: {rarityColor}");
            }
            else
            {
                Debug.LogError("[InspectController] backgroundGradientImage is NULL!");
            }

            Debug.Log("[InspectController] ✓ UI setup complete");
        }

        /// <summary>
        /// Handle rotation input
        /// </summary>
        private void HandleRotation()
        {
            // Does nothing until a model and root exist or while the intro turn runs; on mobile it
            // follows a single owning finger, on desktop the left mouse button.
            if (currentModel == null || modelRoot == null)
                return;

            // Не обрабатываем вращение, пока идет анимация
            if (isRotatingModel)
                return;

            bool isMobile = Application.isMobilePlatform;

            if (isMobile)
            {
                // Обработка тачей для мобильных устройств
                for (int i = 0; i < InputSystemCompat.touchCount; i++)
                {
                    var touch = InputSystemCompat.GetTouch(i);

                    // A finger that begins inside the rotation area takes over the drag and
                    // cancels any return in progress.
                    if (touch.phase == TouchPhase.Began && IsPointerInsideRotationArea(touch.position))
                    {
                        activeTouchId = touch.fingerId;
                        isDragging = true;
                        returningToRest = false;
                    }

                    // Only the owning finger's movement rotates; other fingers are ignored.
                    if (touch.fingerId == activeTouchId && touch.phase == TouchPhase.Moved)
                    {
                        // A 30 px move becomes 6 and passes the cap of 12 unchanged; a 100 px move
                        // becomes 20 and is cut to 12.
                        Vector2 deltaPosition = touch.deltaPosition * (rotationSpeed * mobileSensitivityMultiplier);
                        deltaPosition = Vector2.ClampMagnitude(deltaPosition, maxMobileDelta);
                        ApplyRotationDelta(deltaPosition);
                    }
                    else if (touch.fingerId == activeTouchId && (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled))
                    {
                        // Lifting or cancelling the owning finger starts the return to rest.
                        EndRotationDrag();
                    }
                }
            }
            else
            {
                // Original mouse input for desktop
                if (InputSystemCompat.GetMouseButtonDown(0))
                {
                    // A press outside the rotation area leaves isDragging false, so the press does
                    // not rotate the model.
                    isDragging = IsPointerInsideRotationArea(InputSystemCompat.mousePosition);
                    if (isDragging)
                    {
                        returningToRest = false;
                        previousPointerPosition = InputSystemCompat.mousePosition;
                    }
                }
                else if (InputSystemCompat.GetMouseButtonUp(0))
                {
                    if (isDragging)
                    {
                        // Releasing the button ends the drag only if it was a rotation drag.
                        EndRotationDrag();
                    }
                }

                // On the press frame the stored position equals the current one, so the first
                // delta is zero.
                if (isDragging && InputSystemCompat.GetMouseButton(0))
                {
                    Vector2 currentPointerPosition = InputSystemCompat.mousePosition;
                    // With the defaults a 10 px mouse move gives a raw delta of 2.
                    Vector2 rotation = (currentPointerPosition - previousPointerPosition) * (rotationSpeed * 0.1f);
                    previousPointerPosition = currentPointerPosition;
                    ApplyRotationDelta(rotation);
                }
            }
        }

        private void ApplyRotationDelta(Vector2 rawDelta)
        {
            // Deltas are smoothed before use, and SmoothDamp uses the frame's delta time; at
            // lookSmoothing 10 the smoothed value settles on the raw delta over about 0.1 s.
            float smoothTime = 1f / Mathf.Max(1f, lookSmoothing);
            smoothedLookDelta = Vector2.SmoothDamp(
                smoothedLookDelta,
                rawDelta,
                ref lookDeltaVelocity,
                smoothTime);

            // Moving right gives a positive x, which lowers yaw: a smoothed x of 5 gives -4°,
            // clamped within ±180°.
            inspectYaw = Mathf.Clamp(
                inspectYaw - smoothedLookDelta.x * HorizontalInspectSensitivity,
                -MaxInspectYaw,
                MaxInspectYaw);
            // Moving up raises pitch: a smoothed y of 5 gives +2.5°, clamped within ±45°.
            inspectPitch = Mathf.Clamp(
                inspectPitch + smoothedLookDelta.y * VerticalInspectSensitivity,
                -MaxInspectPitch,
                MaxInspectPitch);

            ApplyInspectRotation();
        }

        private void ApplyInspectRotation()
        {
            if (modelRoot == null || inspectCamera == null)
                return;

            // Yaw turns the rest pose about world up, like a turntable.
            Quaternion turntableYaw = Quaternion.AngleAxis(inspectYaw, Vector3.up);
            Quaternion baseOrientation = turntableYaw * restModelRotation;

            // The pitch axis is the direction from the camera to the model center; multiplied on
            // the right, it is taken in the yawed root's local frame.
            Vector3 toCamera = (inspectModelCenter - inspectCamera.transform.position).normalized;
            Quaternion cameraPitch = Quaternion.AngleAxis(inspectPitch, toCamera);
            modelRoot.rotation = baseOrientation * cameraPitch;
        }

        private void EndRotationDrag()
        {
            // Stores the offsets as the start of the return, clears the smoothing state and hands
            // control to UpdateRotationReturn.
            isDragging = false;
            activeTouchId = -1;
            smoothedLookDelta = Vector2.zero;
            lookDeltaVelocity = Vector2.zero;
            returnStartYaw = inspectYaw;
            returnStartPitch = inspectPitch;
            returnProgress = 0f;
            returningToRest = true;
        }

        private void UpdateRotationReturn()
        {
            if (!returningToRest || modelRoot == null)
                return;

            // unscaledDeltaTime keeps the return speed independent of Time.timeScale; at 60 fps
            // and 0.35 s each frame adds about 0.048, so the return takes about 21 frames.
            returnProgress = Mathf.MoveTowards(returnProgress, 1f, Time.unscaledDeltaTime / rotationReturnDuration);
            // Smoothstep easing: progress 0.25 gives 0.15625 and 0.5 gives 0.5, so the motion
            // starts and ends slowly.
            float eased = returnProgress * returnProgress * (3f - 2f * returnProgress);
            inspectYaw = Mathf.Lerp(returnStartYaw, 0f, eased);
            inspectPitch = Mathf.Lerp(returnStartPitch, 0f, eased);
            ApplyInspectRotation();

            if (returnProgress >= 1f)
            {
                inspectYaw = 0f;
                inspectPitch = 0f;
                // At the end the root is set exactly to the rest rotation, clearing any leftover
                // rounding.
                modelRoot.rotation = restModelRotation;
                returningToRest = false;
            }
        }

        private bool IsPointerInsideRotationArea(Vector2 screenPosition)
        {
            if (rotationInputArea == null)
            {
                // With no input area assigned, any point inside the screen's safe area starts a
                // drag.
                return Screen.safeArea.Contains(screenPosition);
            }

            Canvas canvas = rotationInputArea.GetComponentInParent<Canvas>();
            // RectTransformUtility needs a null camera for overlay canvases and the canvas's
            // camera otherwise.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;

            return RectTransformUtility.RectangleContainsScreenPoint(
                rotationInputArea,
                screenPosition,
                eventCamera);
        }

        private void FitModelToCamera(GameObject model)
        {
            if (model == null || modelRoot == null)
                return;

            Debug.Log($"[InspectController] FitModelToCamera called. modelRoot position BEFORE: {modelRoot.position}");

            // With no visible renderers the pivot and camera are left unchanged.
            if (!TryGetModelBounds(model, out Bounds bounds))
                return;

            Vector3 modelWorldPosition = model.transform.position;

            // Keep the skin/model at the Inspect anchor, but make the inspect pivot
            // the center of the actual gun bounds for readable mouse orbiting.
            modelRoot.position = bounds.center;
            model.transform.position = modelWorldPosition;
            inspectModelCenter = bounds.center;

            Debug.Log($"[InspectController] Centered inspect pivot at mesh bounds: {inspectModelCenter}");
            Debug.Log($"[InspectController] FitModelToCamera done. modelRoot position AFTER: {modelRoot.position}");

            // The camera is placed after the pivot so it frames the new center.
            PositionInspectCamera();
        }

        private void PositionInspectCamera()
        {
            if (inspectCamera == null)
                return;

            // The offset is always along world -Z, whatever the model's rotation.
            inspectCamera.transform.position = inspectModelCenter + new Vector3(0f, 0f, -InspectCameraDistance);
            inspectCamera.transform.LookAt(inspectModelCenter);
        }

        private bool TryGetModelBounds(GameObject model, out Bounds bounds)
        {
            bounds = new Bounds();

            // Renderers, inactive ones included, are collected again only when a different model
            // is passed.
            if (boundsModel != model || boundsRenderers == null)
            {
                boundsModel = model;
                boundsRenderers = model.GetComponentsInChildren<MeshRenderer>(true);
            }

            MeshRenderer[] renderers = boundsRenderers;
            bool hasBounds = false;

            foreach (var r in renderers)
            {
                // Disabled renderers and inactive objects are skipped, so anything hidden by
                // StripNonWeaponVisuals adds nothing to the bounds.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;

                if (!hasBounds)
                {
                    bounds = r.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            // false when no renderer qualified, in which case the bounds are left empty.
            return hasBounds;
        }

        private void StripNonWeaponVisuals(GameObject root)
        {
            if (root == null)
                return;

            // Убираем декали/наклейки/брелоки и керамические частицы из inspect-превью.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (var t in transforms)
            {
                // Matching is a case-insensitive substring test, so "Sticker_01" or "GunDecal"
                // will match; deactivating a match hides its whole subtree.
                string n = t.name.ToLowerInvariant();
                if (n.Contains("sticker") ||
                    n.Contains("decal") ||
                    n.Contains("badge") ||
                    n.Contains("charm") ||
                    n.Contains("keychain") ||
                    n.Contains("brelok") ||
                    n.Contains("trinket"))
                {
                    t.gameObject.SetActive(false);
                }
            }

            // Выключаем партикл-эффекты и UI-FX, они дают декоративные огни вокруг нулей/модели.
            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var p in particles)
            {
                // The whole GameObject carrying each particle system is deactivated, not only the
                // component.
                p.gameObject.SetActive(false);
            }

            TrailRenderer[] trails = root.GetComponentsInChildren<TrailRenderer>(true);
            foreach (var trail in trails)
            {
                trail.enabled = false;
            }

            LineRenderer[] lines = root.GetComponentsInChildren<LineRenderer>(true);
            foreach (var line in lines)
            {
                line.enabled = false;
            }

            Animator[] animators = root.GetComponentsInChildren<Animator>(true);
            foreach (var animator in animators)
            {
                // Animators, audio, trails, lines and the prefab's own lights are switched off so
                // only the static mesh and the inspect light remain.
                animator.enabled = false;
            }

            AudioSource[] audioSources = root.GetComponentsInChildren<AudioSource>(true);
            foreach (var audioSource in audioSources)
            {
                audioSource.enabled = false;
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (var light in lights)
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Handle back button click - unload Inspect scene additively
        /// </summary>
        private void OnBackButtonClicked()
        {
            Debug.Log("[InspectController] Back button clicked - unloading Inspect scene");

            // Restore disabled canvases BEFORE unloading
            RestoreHiddenCanvases();

            // Cleanup models
            if (currentModel != null)
            {
                // Destroy takes effect at the end of the frame, and the fields are cleared at once
                // so OnDestroy and Update skip them.
                Destroy(currentModel);
                currentModel = null;
            }
            
            if (modelRoot != null)
            {
                Destroy(modelRoot.gameObject);
                modelRoot = null;
                Debug.Log("[InspectController] Destroyed modelRoot");
            }

            if (inspectCamera != null)
            {
                inspectCamera.targetTexture = null;
                Destroy(inspectCamera.gameObject);
                inspectCamera = null;
            }

            if (inspectLight != null)
            {
                Destroy(inspectLight.gameObject);
                inspectLight = null;
            }

            // Unload Inspect scene (but keep the current menu scene)
            Debug.Log("[InspectController] Unloading Inspect scene...");
            // Unloading the scene also destroys this controller; its OnDestroy then finds the
            // hidden list empty and the fields null, so it does nothing more.
            SceneManager.UnloadSceneAsync("Inspect");

            // Since Inspect is loaded additively INTO the current scene (not replacing it),
            // we don't need to reload the scene. Just re-enable the current scene.
            if (SceneManager.sceneCount > 0)
            {
                // Makes the first scene in SceneManager's list the active one.
                Scene activeScene = SceneManager.GetSceneAt(0);
                SceneManager.SetActiveScene(activeScene);
                Debug.Log("[InspectController] Loaded active scene: " + activeScene.name);
            }
        }

        /// <summary>
        /// Get color for rarity type
        /// </summary>
        private Color GetRarityColor(Rarity rarity)
        {
            // Both the rarity text and the background use the same color lookup.
            return RarityColors.For(rarity);
        }

        /// <summary>
        /// Recursively set layer for object and all children
        /// </summary>
        private void SetLayerRecursively(GameObject obj, int layer)
        {
            // Depth-first through every child; the model is placed on the Default layer, which the
            // inspect camera's mask covers.
            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Covers the case where the scene is unloaded or the object destroyed without going
        /// through the back button, so the hidden canvases still come back.
        /// </summary>
        void OnDestroy()
        {
            // Restore disabled canvases
            RestoreHiddenCanvases();

            // Cleanup models and cameras
            if (currentModel != null)
            {
                Destroy(currentModel);
            }
            
            if (modelRoot != null)
            {
                Destroy(modelRoot.gameObject);
            }

            if (inspectCamera != null)
            {
                Destroy(inspectCamera.gameObject);
            }

            if (inspectLight != null)
            {
                Destroy(inspectLight.gameObject);
            }
        }

        /// <summary>
        /// Disable all canvases from other scenes to prevent blocking the Inspect scene
        /// </summary>
        private void HideNonInspectCanvases()
        {
            // Cleared first so a repeated call does not record a canvas twice.
            hiddenCanvases.Clear();

            // Inactive canvases are included so their enabled flag is stored and restored too.
            Canvas[] allCanvases = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
            foreach (Canvas c in allCanvases)
            {
                if (c == null)
                    continue;

                // Skip overlay and camera canvases from Inspect scene
                if (c.gameObject.scene.name == "Inspect")
                    continue;

                // Skip our own inspect display canvas (which may be a child of this controller)
                if (inspectCanvas != null && c == inspectCanvas)
                    continue;

                // Skip canvases that contain or belong to this controller
                if (c.transform == transform || transform.IsChildOf(c.transform) || c.transform.IsChildOf(transform))
                    continue;

                // Disable and remember canvas from other scenes
                hiddenCanvases.Add((c, c.enabled));
                c.enabled = false;
            }

            Debug.Log($"[InspectController] Hidden non-inspect canvases: {hiddenCanvases.Count}");
        }

        /// <summary>
        /// Re-enable previously disabled canvases
        /// </summary>
        private void RestoreHiddenCanvases()
        {
            // Nothing to do when nothing was hidden or a restore has already run.
            if (hiddenCanvases.Count == 0)
                return;

            foreach (var pair in hiddenCanvases)
            {
                // Skips canvases that have been destroyed since they were hidden.
                if (pair.canvas != null)
                {
                    pair.canvas.enabled = pair.wasEnabled;
                }
            }

            // Clearing the list makes a second restore, such as the one in OnDestroy after the
            // back button, do nothing.
            hiddenCanvases.Clear();
        }
    }
}
