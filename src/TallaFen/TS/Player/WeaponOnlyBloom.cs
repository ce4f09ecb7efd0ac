/*
 * Adds bloom only to the local player's weapon on this camera, and dims a weapon-only directional
 * light while the player stands in shadow. Each frame, Update checks that this camera belongs to
 * the local player. UpdateShadowLight then claims a shared light, raycasts toward the sun every
 * eighth of a second and smooths the light's intensity. OnRenderImage moves the weapon's renderers
 * to layer 31 and renders them alone into a mask, then runs a masked downsample/upsample bloom
 * pyramid and composites it over the frame. Bloom strength and saturation come from the equipped
 * skin: a saturation value from the inventory, plus a multiplier built from albedo luminance,
 * normal detail and metallic values, read on the CPU or by async GPU readback, with a generation
 * counter dropping stale results.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// OnEnable takes the Camera from this object and OnRenderImage runs on it, so the component is
    /// tied to a Camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class WeaponOnlyBloom : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key read in Awake; a stored 1 enables the effect, any other stored value
        /// disables it, and a missing key counts as enabled.
        /// </summary>
        public const string PostProcessingPreferenceKey = "WeaponPostProcessingEnabled";

        /// <summary>
        /// Sent as _Threshold and _SoftKnee each frame; how they shape the bright pass is decided
        /// by the bloom shader.
        /// </summary>
        [SerializeField] private float threshold = 0.66f;
        [SerializeField] private float softKnee = 0.4f;
        [SerializeField] private float intensity = 1f;
        /// <summary>
        /// Requested pyramid depth, clamped to 1..MaxBloomLevels in OnRenderImage; fewer levels are
        /// built if the frame shrinks to 1x1 first.
        /// </summary>
        [SerializeField] private int diffusion = 6;
        [SerializeField] private Color bloomTint = Color.white;
        [SerializeField] private float bloomBlurRadius = 4.5f;
        /// <summary>
        /// Range sent to the shader; OnRenderImage raises the maximum to at least min + 0.01, so
        /// the range is never empty or inverted.
        /// </summary>
        [SerializeField] private float saturationLightMin = 0.12f;
        [SerializeField] private float saturationLightMax = 0.65f;

        /// <summary>
        /// SmoothDamp times in seconds: the light fades down over the shorter time when entering
        /// shadow and back up over the longer one when leaving it.
        /// </summary>
        [SerializeField] private float shadowLightDarkenTime = 0.2f;
        [SerializeField] private float shadowLightBrightenTime = 0.55f;

        /// <summary>
        /// Layer the weapon renderers are moved to for the mask render; the mask camera's culling
        /// mask selects this layer only.
        /// </summary>
        private const int BloomMaskLayer = 31;
        private const string CameraDepthTextureName = "_CameraDepthTexture";
        /// <summary>
        /// Shadow rays reach 80 units toward the sun and are cast at most every 0.125 s of unscaled
        /// time.
        /// </summary>
        private const float ShadowRayDistance = 80f;
        private const float ShadowSampleInterval = 0.125f;
        /// <summary>
        /// Upper bound on pyramid levels and the length of _bloomPyramid.
        /// </summary>
        private const int MaxBloomLevels = 6;
        /// <summary>
        /// Maps are reduced to an 8x8 grid, 64 samples, in both the GPU readback path and the CPU
        /// sampling path.
        /// </summary>
        private const int SkinTextureSampleSize = 8;
        private static readonly int BloomMaskId = Shader.PropertyToID("_BloomMask");
        private static readonly int BloomTextureId = Shader.PropertyToID("_BloomTex");
        private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        private static readonly int SoftKneeId = Shader.PropertyToID("_SoftKnee");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int BloomTintId = Shader.PropertyToID("_BloomTint");
        private static readonly int BlurRadiusId = Shader.PropertyToID("_BlurRadius");
        private static readonly int SaturationAmountId = Shader.PropertyToID("_SaturationAmount");
        private static readonly int SaturationLightMinId = Shader.PropertyToID("_SaturationLightMin");
        private static readonly int SaturationLightMaxId = Shader.PropertyToID("_SaturationLightMax");
        private static readonly int SkinBloomBoostId = Shader.PropertyToID("_SkinBloomBoost");
        private static readonly int SceneDepthId = Shader.PropertyToID("_WeaponBloomSceneDepth");
        private static readonly int SceneDepthValidId = Shader.PropertyToID("_WeaponBloomDepthValid");
        /// <summary>
        /// Shared by every instance; only the shadow-light owner casts into it, and it holds up to
        /// 32 hits per cast.
        /// </summary>
        private static readonly RaycastHit[] ShadowRaycastHits = new RaycastHit[32];

        /// <summary>
        /// Process-wide toggle read by every instance; it counts as loaded after the first Awake or
        /// SetPostProcessingEnabled call.
        /// </summary>
        private static bool _postProcessingEnabled = true;
        private static bool _postProcessingPreferenceLoaded;
        /// <summary>
        /// Instance currently scaling _weaponDirectionalLight, so at most one camera drives the
        /// light; _originalWeaponLightIntensity is what it restores on release.
        /// </summary>
        private static WeaponOnlyBloom _shadowLightOwner;
        private static Light _weaponDirectionalLight;
        private static float _originalWeaponLightIntensity;

        /// <summary>
        /// Temporary render textures for the current frame only; every entry is released and nulled
        /// before OnRenderImage returns.
        /// </summary>
        private readonly RenderTexture[] _bloomPyramid = new RenderTexture[MaxBloomLevels];
        /// <summary>
        /// Parallel to the weapon's SkinnedMeshRenderers; holds each renderer's layer from before
        /// the mask render, or -1 for a null slot so RestoreRendererLayers skips it.
        /// </summary>
        private int[] _originalLayers = Array.Empty<int>();
        private Camera _camera;
        private Camera _maskCamera;
        private PlayerWeapon _weapon;
        private Material _bloomMaterial;
        private Shader _maskShader;
        private RenderTexture _maskTexture;
        /// <summary>
        /// int.MinValue means nothing is cached yet; SetWeapon restores it so the next render
        /// recomputes the skin values.
        /// </summary>
        private int _cachedSkinId = int.MinValue;
        private float _cachedSkinSaturation;
        /// <summary>
        /// Multiplier used until texture analysis finishes, and the low end of the texture-driven
        /// range in ApplySkinTextureBloomProfile.
        /// </summary>
        private const float DefaultSkinBloomIntensityMultiplier = 0.55f;
        private float _cachedSkinBloomIntensityMultiplier = DefaultSkinBloomIntensityMultiplier;
        private float _cachedSkinBloomBoost;
        private int _skinProfileSkinId = int.MinValue;
        /// <summary>
        /// Bumped whenever earlier analysis must be discarded; each sample and readback callback
        /// carries the generation it began in and is ignored if that no longer matches.
        /// </summary>
        private int _skinTextureAnalysisGeneration;
        /// <summary>
        /// GPU readbacks still in flight for the current generation; the profile is applied when
        /// this reaches zero.
        /// </summary>
        private int _skinTextureAnalysisPending;
        /// <summary>
        /// Running counts and sums that ApplySkinTextureBloomProfile averages: albedo luminance,
        /// normal detail and metallic value, one sample per material or map.
        /// </summary>
        private int _skinTextureSampleCount;
        private float _skinTextureLuminanceSum;
        private int _skinNormalSampleCount;
        private float _skinNormalDetailSum;
        private int _skinMetallicSampleCount;
        private float _skinMetallicSum;
        /// <summary>
        /// Target is the last raycast result, 0 or 1; smoothed is what scales the light; velocity
        /// is SmoothDamp's state.
        /// </summary>
        private float _targetShadowVisibility = 1f;
        private float _smoothedShadowVisibility = 1f;
        private float _shadowVisibilityVelocity;
        private float _nextShadowLightSearchTime;
        private float _nextShadowSampleTime;
        private bool _hasShadowVisibilitySample;
        /// <summary>
        /// Each flag limits its message to one log per instance.
        /// </summary>
        private bool _missingShadowLightWarningLogged;
        private bool _invalidWeaponLayerErrorLogged;
        private bool _missingDepthWarningLogged;
        private bool _missingShaderErrorLogged;
        private bool _skinTextureReadbackWarningLogged;

        /// <summary>
        /// Which map a sample came from; it picks how texels are reduced and which sum receives the
        /// result.
        /// </summary>
        private enum SkinTextureKind
        {
            Albedo,
            Normal,
            Metallic,
        }

        /// <summary>
        /// Sets the toggle for all instances and marks it loaded, so a later Awake does not
        /// overwrite it from PlayerPrefs; it does not write PlayerPrefs itself.
        /// </summary>
        public static void SetPostProcessingEnabled(bool enabled)
        {
            _postProcessingEnabled = enabled;
            _postProcessingPreferenceLoaded = true;
        }

        /// <summary>
        /// Switches the tracked weapon and resets skin caches and shadow smoothing, so nothing
        /// carries over from the previous weapon.
        /// </summary>
        public void SetWeapon(PlayerWeapon weapon)
        {
            _weapon = weapon;
            _cachedSkinId = int.MinValue;
            _skinProfileSkinId = int.MinValue;
            // Readbacks started for the previous weapon no longer match and are discarded when
            // they arrive.
            _skinTextureAnalysisGeneration++;
            _hasShadowVisibilitySample = false;
            _nextShadowLightSearchTime = 0f;
            _nextShadowSampleTime = 0f;
            _targetShadowVisibility = 1f;
            _smoothedShadowVisibility = 1f;
            _shadowVisibilityVelocity = 0f;

            // A null weapon or renderer array gives an empty buffer; RenderWeaponMask resizes it
            // again if the array length changes later.
            int rendererCount = weapon != null && weapon.SkinnedMeshRenderers != null
                ? weapon.SkinnedMeshRenderers.Length
                : 0;
            if (_originalLayers.Length != rendererCount)
            {
                _originalLayers = new int[rendererCount];
            }

            // Lets the new weapon claim or keep the shared light right away instead of waiting for
            // the next Update.
            if (IsLocalPlayer())
            {
                UpdateShadowLight();
            }
        }

        private void Awake()
        {
            // The preference is static, so only the first instance, or an earlier
            // SetPostProcessingEnabled call, loads it.
            if (_postProcessingPreferenceLoaded) return;

            _postProcessingEnabled = PlayerPrefs.GetInt(PostProcessingPreferenceKey, 1) == 1;
            _postProcessingPreferenceLoaded = true;
        }

        private void Update()
        {
            // A camera that is no longer the local player's gives the light back, restoring its
            // intensity if it held it.
            if (!IsLocalPlayer())
            {
                ReleaseShadowLight();
                return;
            }

            UpdateShadowLight();
        }

        private void UpdateShadowLight()
        {
            // Another instance owns the light, so it is left untouched.
            if (_shadowLightOwner != null && _shadowLightOwner != this) return;

            if (_weaponDirectionalLight == null)
            {
                // The search scans every Light in the scene, so after a miss it waits one second
                // before trying again.
                if (Time.unscaledTime < _nextShadowLightSearchTime) return;

                _weaponDirectionalLight = FindWeaponDirectionalLight();
                _nextShadowLightSearchTime = Time.unscaledTime + 1f;

                if (_weaponDirectionalLight == null)
                {
                    // Skipped once the layer-name error was logged, since a missing layer also
                    // makes every search fail.
                    if (!_invalidWeaponLayerErrorLogged && !_missingShadowLightWarningLogged)
                    {
                        Debug.LogWarning("[WeaponOnlyBloom] No realtime Directional Light restricted to WeaponLayer was found.", this);
                        _missingShadowLightWarningLogged = true;
                    }
                    return;
                }

                // Claims the light and saves its unscaled intensity so ReleaseShadowLight can put
                // it back.
                _shadowLightOwner = this;
                _originalWeaponLightIntensity = _weaponDirectionalLight.intensity;
                _targetShadowVisibility = 1f;
                _smoothedShadowVisibility = 1f;
                _shadowVisibilityVelocity = 0f;
                _hasShadowVisibilitySample = false;
            }

            // Only the owner scales the light past this point.
            if (_shadowLightOwner != this) return;
            // A lost weapon, or a disabled or destroyed light, ends ownership and restores the
            // original intensity.
            if (_weapon == null || _weaponDirectionalLight == null || !_weaponDirectionalLight.isActiveAndEnabled)
            {
                ReleaseShadowLight();
                return;
            }

            // Raycasts run at most every ShadowSampleInterval; between samples the light keeps
            // easing toward the last target.
            if (Time.unscaledTime >= _nextShadowSampleTime)
            {
                _targetShadowVisibility = SampleSunVisibility(_weaponDirectionalLight);
                _nextShadowSampleTime = Time.unscaledTime + ShadowSampleInterval;

                // The first sample after claiming the light is applied at once instead of fading
                // from full brightness.
                if (!_hasShadowVisibilitySample)
                {
                    _smoothedShadowVisibility = _targetShadowVisibility;
                    _hasShadowVisibilitySample = true;
                }
            }

            float deltaTime = Time.unscaledDeltaTime;
            // A paused or zero-length frame leaves the intensity unchanged.
            if (deltaTime <= 0f) return;

            // Shadow arrives faster than it leaves: with the defaults, stepping into shade eases
            // over about 0.2 s and back into sun over about 0.55 s.
            float transitionTime = _targetShadowVisibility < _smoothedShadowVisibility
                ? shadowLightDarkenTime
                : shadowLightBrightenTime;
            _smoothedShadowVisibility = Mathf.SmoothDamp(
                _smoothedShadowVisibility,
                _targetShadowVisibility,
                ref _shadowVisibilityVelocity,
                transitionTime,
                Mathf.Infinity,
                deltaTime);
            // SmoothDamp only approaches the target, so within 0.001 the value is snapped and
            // velocity cleared, letting the light reach exactly full or zero intensity.
            if (Mathf.Abs(_smoothedShadowVisibility - _targetShadowVisibility) < 0.001f)
            {
                _smoothedShadowVisibility = _targetShadowVisibility;
                _shadowVisibilityVelocity = 0f;
            }

            // Example: an original intensity of 1.2 with smoothed visibility 0.5 gives 0.6.
            _weaponDirectionalLight.intensity = _originalWeaponLightIntensity * _smoothedShadowVisibility;
        }

        /// <summary>
        /// True only when this camera is enabled and watching an active weapon with a movement
        /// controller, and that player is ours: its network view's isMine if it has one, otherwise
        /// only while not in a multiplayer room.
        /// </summary>
        private bool IsLocalPlayer()
        {
            if (_camera == null || !_camera.enabled || _weapon == null || !_weapon.isActiveAndEnabled ||
                _weapon.PlayerMovementController == null)
            {
                return false;
            }

            NetworkView view = _weapon.PlayerMovementController.PlayerPhotonView;
            return view != null ? view.isMine : !MultiplayerNetwork.inRoom;
        }

        /// <summary>
        /// Returns the first active, non-baked directional light whose culling mask is exactly the
        /// weapon layer; a light that also lights other layers does not match.
        /// </summary>
        private Light FindWeaponDirectionalLight()
        {
            int weaponLayer = LayerMask.NameToLayer(_weapon.WeaponLayerName);
            // NameToLayer gives -1 for an unknown name; the error is logged once and the search
            // fails.
            if (weaponLayer < 0)
            {
                if (!_invalidWeaponLayerErrorLogged)
                {
                    Debug.LogError($"[WeaponOnlyBloom] Layer '{_weapon.WeaponLayerName}' was not found.", this);
                    _invalidWeaponLayerErrorLogged = true;
                }
                return null;
            }

            int weaponMask = 1 << weaponLayer;
            // Unsorted, so when several lights qualify, which one is returned is not defined.
            Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || !light.isActiveAndEnabled || light.type != LightType.Directional ||
                    light.bakingOutput.lightmapBakeType == LightmapBakeType.Baked ||
                    light.cullingMask != weaponMask)
                {
                    continue;
                }

                return light;
            }

            return null;
        }

        /// <summary>
        /// Returns 1 when nothing blocks a ray from near the player's feet toward the sun and 0
        /// otherwise, so there is no partial shadow.
        /// </summary>
        private float SampleSunVisibility(Light light)
        {
            // A directional light shines along its forward axis, so the sun lies the opposite way.
            Vector3 sunDirection = -light.transform.forward;
            Vector3 playerPosition = GetPlayerShadowSamplePosition();
            int weaponLayer = LayerMask.NameToLayer(_weapon.WeaponLayerName);
            // The weapon layer is left out of the mask so the view model is never treated as
            // cover.
            int occlusionMask = Physics.AllLayers & ~(1 << weaponLayer);
            // The ray starts 0.1 units toward the sun from the sample point.
            int hitCount = Physics.RaycastNonAlloc(playerPosition + sunDirection * 0.1f, sunDirection,
                ShadowRaycastHits, ShadowRayDistance, occlusionMask, QueryTriggerInteraction.Ignore);
            Transform playerRoot = _weapon.PlayerMovementController.transform;

            // RaycastNonAlloc hits are unordered, but any one qualifying hit means shadow, so
            // order does not matter.
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = ShadowRaycastHits[i].collider;
                if (hitCollider == null) continue;

                Transform colliderTransform = hitCollider.transform;
                // Colliders under a NoDecal-tagged object and the player's own colliders never
                // count as cover.
                if (IsNoDecalCollider(colliderTransform)) continue;
                if (colliderTransform == playerRoot || colliderTransform.IsChildOf(playerRoot)) continue;

                return 0f;
            }

            return 1f;
        }

        /// <summary>
        /// Walks from the collider up to the root; a NoDecal tag on any ancestor, compared
        /// case-insensitively, matches.
        /// </summary>
        private static bool IsNoDecalCollider(Transform colliderTransform)
        {
            for (Transform current = colliderTransform; current != null; current = current.parent)
            {
                if (string.Equals(current.tag, "NoDecal", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Samples 0.15 units above the bottom of the CharacterController bounds, centred
        /// horizontally; without a controller, 0.15 above the movement object's origin.
        /// </summary>
        private Vector3 GetPlayerShadowSamplePosition()
        {
            PlayerMovementController movement = _weapon.PlayerMovementController;
            if (movement.controller != null)
            {
                Bounds controllerBounds = movement.controller.bounds;
                return new Vector3(controllerBounds.center.x, controllerBounds.min.y + 0.15f, controllerBounds.center.z);
            }

            return movement.transform.position + Vector3.up * 0.15f;
        }

        private void OnEnable()
        {
            _camera = GetComponent<Camera>();
            // OR-ing keeps depth modes already set; this gives the camera the depth texture that
            // RenderWeaponMask reads as _CameraDepthTexture.
            _camera.depthTextureMode |= DepthTextureMode.Depth;
        }

        private void OnDisable()
        {
            // Drops pending readbacks first, then returns the light and destroys the material,
            // mask camera and mask texture; EnsureResources recreates them when needed.
            _skinTextureAnalysisGeneration++;
            ReleaseShadowLight();
            DestroyResources();
        }

        /// <summary>
        /// Does nothing unless this instance owns the light; otherwise restores the saved intensity
        /// and resets ownership and every shadow field, so the next claim starts clean.
        /// </summary>
        private void ReleaseShadowLight()
        {
            if (_shadowLightOwner != this) return;

            if (_weaponDirectionalLight != null)
            {
                _weaponDirectionalLight.intensity = _originalWeaponLightIntensity;
            }

            _shadowLightOwner = null;
            _weaponDirectionalLight = null;
            _originalWeaponLightIntensity = 0f;
            _hasShadowVisibilitySample = false;
            // Clearing the search time lets the next UpdateShadowLight search right away.
            _nextShadowLightSearchTime = 0f;
            _nextShadowSampleTime = 0f;
            _targetShadowVisibility = 1f;
            _smoothedShadowVisibility = 1f;
            _shadowVisibilityVelocity = 0f;
        }

        /// <summary>
        /// Any failed precondition copies the frame unchanged: effect off, no weapon renderers,
        /// zero intensity, missing shaders, or no renderer drawn into the mask.
        /// </summary>
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (!_postProcessingEnabled || _weapon == null || _weapon.SkinnedMeshRenderers == null ||
                _weapon.SkinnedMeshRenderers.Length == 0 || intensity <= 0f ||
                !EnsureResources() || !RenderWeaponMask())
            {
                Graphics.Blit(source, destination);
                return;
            }

            _bloomMaterial.SetTexture(BloomMaskId, _maskTexture);
            _bloomMaterial.SetFloat(ThresholdId, threshold);
            _bloomMaterial.SetFloat(SoftKneeId, softKnee);
            _bloomMaterial.SetFloat(BlurRadiusId, bloomBlurRadius);
            // Both skin steps recompute only when the skin ID changes; on a change the profile
            // step resets the bloom boost and recomputes it from texture luminance, so its value
            // is what reaches the shader.
            UpdateSkinSaturation();
            UpdateSkinMaterialProfile();
            _bloomMaterial.SetColor(BloomTintId, bloomTint);
            // Example: intensity 1 with the default multiplier sends 0.55; a dark, metallic skin
            // can raise the multiplier to at most 1.5.
            _bloomMaterial.SetFloat(
                IntensityId,
                intensity * _cachedSkinBloomIntensityMultiplier);
            _bloomMaterial.SetFloat(SaturationAmountId, _cachedSkinSaturation);
            _bloomMaterial.SetFloat(SkinBloomBoostId, _cachedSkinBloomBoost);
            _bloomMaterial.SetFloat(SaturationLightMinId, saturationLightMin);
            // Example: a minimum of 0.12 with a maximum of 0.05 sends 0.13 as the maximum.
            _bloomMaterial.SetFloat(SaturationLightMaxId, Mathf.Max(saturationLightMin + 0.01f, saturationLightMax));

            // Each level halves the last, rounding down but never below 1; a 1920x1080 frame at
            // diffusion 6 gives 960x540, 480x270, 240x135, 120x67, 60x33 and 30x16.
            int pyramidLevels = 0;
            int width = source.width;
            int height = source.height;
            int maxLevels = Mathf.Clamp(diffusion, 1, MaxBloomLevels);
            while (pyramidLevels < maxLevels && (width > 1 || height > 1))
            {
                width = Mathf.Max(1, width / 2);
                height = Mathf.Max(1, height / 2);
                _bloomPyramid[pyramidLevels] = RenderTexture.GetTemporary(width, height, 0, source.format);
                pyramidLevels++;
            }

            // Only a 1x1 source reaches this, since there is nothing to downsample.
            if (pyramidLevels == 0)
            {
                Graphics.Blit(source, destination);
                return;
            }

            try
            {
                // Pass 0 writes the first, half-size level from the full frame; pass 1 then halves
                // each level into the next.
                Graphics.Blit(source, _bloomPyramid[0], _bloomMaterial, 0);
                for (int i = 1; i < pyramidLevels; i++)
                {
                    Graphics.Blit(_bloomPyramid[i - 1], _bloomPyramid[i], _bloomMaterial, 1);
                }

                // Walks up from the second-smallest level: pass 2 draws level i, with level i+1
                // bound as _BloomTex, into a new texture of level i's size that replaces level i,
                // so level 0 ends up holding the combined result.
                for (int i = pyramidLevels - 2; i >= 0; i--)
                {
                    RenderTexture upsampled = RenderTexture.GetTemporary(_bloomPyramid[i].width, _bloomPyramid[i].height, 0, source.format);
                    _bloomMaterial.SetTexture(BloomTextureId, _bloomPyramid[i + 1]);
                    Graphics.Blit(_bloomPyramid[i], upsampled, _bloomMaterial, 2);
                    // The old level is released here and its slot takes the upsampled texture, so
                    // the finally block frees each texture exactly once.
                    RenderTexture.ReleaseTemporary(_bloomPyramid[i]);
                    _bloomPyramid[i] = upsampled;
                }

                _bloomMaterial.SetTexture(BloomTextureId, _bloomPyramid[0]);
                // Pass 3 draws the original frame, with the combined bloom bound as _BloomTex,
                // into the destination.
                Graphics.Blit(source, destination, _bloomMaterial, 3);
            }
            finally
            {
                // Runs even if a blit throws, so no temporaries leak and the array is empty for
                // the next frame.
                for (int i = 0; i < pyramidLevels; i++)
                {
                    if (_bloomPyramid[i] != null)
                    {
                        RenderTexture.ReleaseTemporary(_bloomPyramid[i]);
                        _bloomPyramid[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the skin's saturation from the inventory once per skin ID; a negative ID means no
        /// skin, giving saturation 0 and boost 0.
        /// </summary>
        private void UpdateSkinSaturation()
        {
            if (_weapon == null) return;

            int currentSkinId = _weapon.CurrentWeaponSkinID;
            if (_cachedSkinId == currentSkinId) return;

            _cachedSkinSaturation = 0f;
            _cachedSkinBloomBoost = currentSkinId >= 0 ? 1f : 0f;
            if (currentSkinId < 0)
            {
                _cachedSkinId = currentSkinId;
                return;
            }

            // Without an inventory the ID is not cached, so the lookup retries on the next frame;
            // saturation stays 0 meanwhile.
            if (Inventory.instance == null) return;

            _cachedSkinId = currentSkinId;
            Skin skin = Inventory.instance.GetSkinById(currentSkinId);
            if (skin != null)
            {
                // Clamped to 0..1; a skin the inventory does not return keeps saturation 0.
                _cachedSkinSaturation = Mathf.Clamp01(skin.lightReactiveSaturation);
            }
        }

        /// <summary>
        /// Starts a fresh analysis of each active renderer's shared materials when the skin ID
        /// changes. Every material adds one albedo sample, an optional normal sample and one
        /// metallic sample. Maps go through RequestSkinTextureSample, which may finish now or
        /// later, and the profile is applied once no readbacks are pending.
        /// </summary>
        private void UpdateSkinMaterialProfile()
        {
            if (_weapon == null) return;

            int currentSkinId = _weapon.CurrentWeaponSkinID;
            if (_skinProfileSkinId == currentSkinId) return;

            _skinProfileSkinId = currentSkinId;
            // A new generation, so readbacks from the previous skin no longer add to these sums.
            int generation = ++_skinTextureAnalysisGeneration;
            _skinTextureAnalysisPending = 0;
            _skinTextureSampleCount = 0;
            _skinTextureLuminanceSum = 0f;
            _skinNormalSampleCount = 0;
            _skinNormalDetailSum = 0f;
            _skinMetallicSampleCount = 0;
            _skinMetallicSum = 0f;
            _cachedSkinBloomBoost = 0f;
            // The defaults stay in use until ApplySkinTextureBloomProfile runs, and remain if no
            // sample is ever taken.
            _cachedSkinBloomIntensityMultiplier = DefaultSkinBloomIntensityMultiplier;

            MeshRenderer[] renderers = _weapon.SkinnedMeshRenderers;
            if (renderers == null) return;

            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;

                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) continue;

                    Color tint = GetMaterialTint(material);
                    Texture albedo = GetMaterialAlbedo(material);
                    if (albedo != null)
                    {
                        // The tint is multiplied into the averaged map color later; a material
                        // without an albedo map counts its tint's luminance instead.
                        RequestSkinTextureSample(albedo, SkinTextureKind.Albedo, tint, 1f, generation);
                    }
                    else
                    {
                        AddSkinTextureSample(MaterialLuminance(tint), generation);
                    }

                    Texture normalMap = GetMaterialNormalMap(material);
                    if (normalMap != null)
                    {
                        // The material's scale property weights the detail; with neither
                        // _BumpScale nor _NormalScale it is 1.
                        RequestSkinTextureSample(normalMap, SkinTextureKind.Normal, Color.white, GetMaterialNormalScale(material), generation);
                    }

                    float materialMetallic = GetMaterialMetallic(material);
                    Texture metallicMap = GetMaterialMetallicMap(material);
                    if (metallicMap != null)
                    {
                        // The metallic float travels with the request and becomes the floor of the
                        // map's result.
                        RequestSkinTextureSample(metallicMap, SkinTextureKind.Metallic, Color.white, materialMetallic, generation);
                    }
                    else
                    {
                        AddSkinMetallicSample(materialMetallic, generation);
                    }
                }
            }

            // True when every sample was taken on the CPU or no maps were found; otherwise the
            // last readback callback applies the profile.
            if (_skinTextureAnalysisPending == 0)
            {
                ApplySkinTextureBloomProfile();
            }
        }

        /// <summary>
        /// Reduces one map to a single sample. Without async GPU readback it samples readable
        /// Texture2D assets on the CPU, else it falls back to material properties. With readback,
        /// the map is blitted to an 8x8 sRGB target and read asynchronously, counting as pending
        /// until its callback finishes.
        /// </summary>
        private void RequestSkinTextureSample(Texture texture, SkinTextureKind kind, Color tint, float materialValue, int generation)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                if (TrySampleTextureCpu(texture, kind, materialValue, out Color averageColor, out float averageValue))
                {
                    AddSkinTextureSampleResult(kind, averageColor, averageValue, tint, materialValue, generation);
                    return;
                }

                if (!_skinTextureReadbackWarningLogged)
                {
                    Debug.LogWarning("[WeaponOnlyBloom] This device cannot sample unreadable material maps; using material-property fallback.", this);
                    _skinTextureReadbackWarningLogged = true;
                }

                AddTextureFallback(kind, tint, materialValue, generation);
                return;
            }

            RenderTexture sampleTexture = RenderTexture.GetTemporary(SkinTextureSampleSize, SkinTextureSampleSize, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The blit does the shrinking on the GPU, so textures the CPU cannot read can still be
            // measured.
            Graphics.Blit(texture, sampleTexture);
            _skinTextureAnalysisPending++;
            AsyncGPUReadback.Request(sampleTexture, 0, TextureFormat.RGBA32, request =>
            {
                // The temporary is released first, even when the result is then discarded.
                RenderTexture.ReleaseTemporary(sampleTexture);
                // this == null is Unity's check for a destroyed component; a stale generation
                // means the weapon or skin changed, and the pending count now belongs to newer
                // work, so nothing is touched.
                if (this == null || generation != _skinTextureAnalysisGeneration) return;

                if (request.hasError)
                {
                    if (!_skinTextureReadbackWarningLogged)
                    {
                        Debug.LogWarning("[WeaponOnlyBloom] Could not read back a weapon material map; using material-property fallback.", this);
                        _skinTextureReadbackWarningLogged = true;
                    }
                    // A failed readback still adds a sample from material properties and counts as
                    // finished, so the profile is not held back.
                    AddTextureFallback(kind, tint, materialValue, generation);
                    FinishSkinTextureSample(generation);
                    return;
                }

                var data = request.GetData<Color32>();
                if (data.Length == 0)
                {
                    AddTextureFallback(kind, tint, materialValue, generation);
                    FinishSkinTextureSample(generation);
                    return;
                }

                Color colorSum = Color.black;
                float valueSum = 0f;
                float colorWeight = 0f;
                for (int i = 0; i < data.Length; i++)
                {
                    var sample = data[i];
                    // Bytes 0..255 become 0..1 per channel.
                    Color value = new Color(sample.r / 255f, sample.g / 255f, sample.b / 255f, sample.a / 255f);
                    if (kind == SkinTextureKind.Albedo)
                    {
                        // Albedo is averaged weighted by alpha, so transparent texels count less;
                        // a fully transparent map averages to white.
                        colorSum += value * value.a;
                        colorWeight += value.a;
                    }
                    else if (kind == SkinTextureKind.Normal)
                    {
                        // Red and green are unpacked from 0..1 to -1..1, and the tangent-plane
                        // length is 0 for a flat texel; example: r 0.75, g 0.5 and scale 1 give
                        // 0.5.
                        float x = value.r * 2f - 1f;
                        float y = value.g * 2f - 1f;
                        valueSum += Mathf.Clamp01(Mathf.Sqrt(x * x + y * y) * materialValue);
                    }
                    else
                    {
                        // Metallic uses the red channel only.
                        valueSum += value.r;
                    }
                }

                Color averageColor = colorWeight > 0f ? colorSum / colorWeight : Color.white;
                float averageValue = valueSum / data.Length;
                AddSkinTextureSampleResult(kind, averageColor, averageValue, tint, materialValue, generation);
                FinishSkinTextureSample(generation);
            });
        }

        /// <summary>
        /// CPU counterpart of the readback callback, sampling an 8x8 grid at texel centres with
        /// bilinear filtering; returns false for non-Texture2D or unreadable textures.
        /// </summary>
        private bool TrySampleTextureCpu(Texture texture, SkinTextureKind kind, float materialValue, out Color averageColor, out float averageValue)
        {
            averageColor = Color.white;
            averageValue = 0f;
            if (!(texture is Texture2D readableTexture) || !readableTexture.isReadable) return false;

            Color colorSum = Color.black;
            float valueSum = 0f;
            float colorWeight = 0f;
            for (int y = 0; y < SkinTextureSampleSize; y++)
            {
                for (int x = 0; x < SkinTextureSampleSize; x++)
                {
                    // Cell centres: x 0 gives u 0.0625 and x 7 gives 0.9375.
                    float u = (x + 0.5f) / SkinTextureSampleSize;
                    float v = (y + 0.5f) / SkinTextureSampleSize;
                    Color value = readableTexture.GetPixelBilinear(u, v);
                    if (kind == SkinTextureKind.Albedo)
                    {
                        colorSum += value * value.a;
                        colorWeight += value.a;
                    }
                    else if (kind == SkinTextureKind.Normal)
                    {
                        float normalX = value.r * 2f - 1f;
                        float normalY = value.g * 2f - 1f;
                        valueSum += Mathf.Clamp01(Mathf.Sqrt(normalX * normalX + normalY * normalY) * materialValue);
                    }
                    else
                    {
                        valueSum += value.r;
                    }
                }
            }

            averageColor = colorWeight > 0f ? colorSum / colorWeight : Color.white;
            // Albedo carries its result in averageColor only.
            averageValue = kind == SkinTextureKind.Albedo
                ? 0f
                : valueSum / (SkinTextureSampleSize * SkinTextureSampleSize);
            return true;
        }

        /// <summary>
        /// Uses material properties when a map cannot be read: tint luminance for albedo, zero
        /// detail for normals and the metallic float for metallic maps.
        /// </summary>
        private void AddTextureFallback(SkinTextureKind kind, Color tint, float materialValue, int generation)
        {
            if (kind == SkinTextureKind.Albedo)
            {
                AddSkinTextureSample(MaterialLuminance(tint), generation);
            }
            else if (kind == SkinTextureKind.Normal)
            {
                AddSkinNormalSample(0f, generation);
            }
            else
            {
                AddSkinMetallicSample(materialValue, generation);
            }
        }

        /// <summary>
        /// Albedo luminance is taken after multiplying by the material tint, and metallic is the
        /// larger of the map average and the material float; example: map 0.3 with _Metallic 0.6
        /// counts 0.6.
        /// </summary>
        private void AddSkinTextureSampleResult(SkinTextureKind kind, Color averageColor, float averageValue, Color tint, float materialValue, int generation)
        {
            if (kind == SkinTextureKind.Albedo)
            {
                AddSkinTextureSample(MaterialLuminance(MultiplyColors(averageColor, tint)), generation);
            }
            else if (kind == SkinTextureKind.Normal)
            {
                AddSkinNormalSample(averageValue, generation);
            }
            else
            {
                AddSkinMetallicSample(Mathf.Max(averageValue, materialValue), generation);
            }
        }

        /// <summary>
        /// Samples from an old generation are ignored here and in the normal and metallic adders,
        /// so late results cannot mix two skins.
        /// </summary>
        private void AddSkinTextureSample(float luminance, int generation)
        {
            if (generation != _skinTextureAnalysisGeneration) return;

            _skinTextureSampleCount++;
            _skinTextureLuminanceSum += luminance;
        }

        private void AddSkinNormalSample(float detail, int generation)
        {
            if (generation != _skinTextureAnalysisGeneration) return;

            _skinNormalSampleCount++;
            _skinNormalDetailSum += detail;
        }

        private void AddSkinMetallicSample(float metallic, int generation)
        {
            if (generation != _skinTextureAnalysisGeneration) return;

            _skinMetallicSampleCount++;
            // Clamped to 0..1 before summing.
            _skinMetallicSum += Mathf.Clamp01(metallic);
        }

        private void FinishSkinTextureSample(int generation)
        {
            if (generation != _skinTextureAnalysisGeneration) return;

            // Max keeps the count from dropping below zero.
            _skinTextureAnalysisPending = Mathf.Max(0, _skinTextureAnalysisPending - 1);
            if (_skinTextureAnalysisPending == 0)
            {
                ApplySkinTextureBloomProfile();
            }
        }

        /// <summary>
        /// Dark skins get more bloom: luminance 0.2 gives boost 1 and a texture multiplier of 1.25,
        /// while 0.8 gives 0 and 0.55. Metallic and normal detail add up to 20% and 15%; example:
        /// 1.25 × (1 + 0.5×0.2 + 0.4×0.15) = 1.45. The result is clamped to 0.45..1.5.
        /// </summary>
        private void ApplySkinTextureBloomProfile()
        {
            // Nothing has been measured yet, so the defaults stay.
            if (_skinTextureSampleCount == 0) return;

            float luminance = _skinTextureLuminanceSum / _skinTextureSampleCount;
            float texturePreference = 1f - Mathf.SmoothStep(0.28f, 0.7f, luminance);
            _cachedSkinBloomBoost = texturePreference;

            float detail = _skinNormalSampleCount > 0
                ? _skinNormalDetailSum / _skinNormalSampleCount
                : 0f;
            float metallic = _skinMetallicSampleCount > 0
                ? _skinMetallicSum / _skinMetallicSampleCount
                : 0f;

            float textureMultiplier = Mathf.Lerp(DefaultSkinBloomIntensityMultiplier, 1.25f, texturePreference);
            float materialMultiplier = 1f + metallic * 0.2f + detail * 0.15f;
            _cachedSkinBloomIntensityMultiplier = Mathf.Clamp(
                textureMultiplier * materialMultiplier,
                0.45f,
                1.5f);
        }

        /// <summary>
        /// Prefers mainTexture, then _BaseMap.
        /// </summary>
        private static Texture GetMaterialAlbedo(Material material)
        {
            if (material.mainTexture != null) return material.mainTexture;
            if (material.HasProperty("_BaseMap")) return material.GetTexture("_BaseMap");
            return null;
        }

        /// <summary>
        /// The first existing property wins; if _BumpMap exists but is empty, null is returned
        /// without trying _NormalMap.
        /// </summary>
        private static Texture GetMaterialNormalMap(Material material)
        {
            if (material.HasProperty("_BumpMap")) return material.GetTexture("_BumpMap");
            if (material.HasProperty("_NormalMap")) return material.GetTexture("_NormalMap");
            return null;
        }

        /// <summary>
        /// Here an empty _MetallicGlossMap does fall through to _MetallicMap; Unity's built-in
        /// white texture counts as no map, so the metallic float is used instead.
        /// </summary>
        private static Texture GetMaterialMetallicMap(Material material)
        {
            Texture texture = null;
            if (material.HasProperty("_MetallicGlossMap")) texture = material.GetTexture("_MetallicGlossMap");
            if (texture == null && material.HasProperty("_MetallicMap")) texture = material.GetTexture("_MetallicMap");
            return texture == Texture2D.whiteTexture ? null : texture;
        }

        /// <summary>
        /// A missing property counts as non-metallic.
        /// </summary>
        private static float GetMaterialMetallic(Material material)
        {
            if (!material.HasProperty("_Metallic")) return 0f;
            return Mathf.Clamp01(material.GetFloat("_Metallic"));
        }

        private static float GetMaterialNormalScale(Material material)
        {
            if (material.HasProperty("_BumpScale")) return material.GetFloat("_BumpScale");
            if (material.HasProperty("_NormalScale")) return material.GetFloat("_NormalScale");
            return 1f;
        }

        /// <summary>
        /// _Color first, then _BaseColor, else white, so a missing tint leaves luminance unchanged.
        /// </summary>
        private static Color GetMaterialTint(Material material)
        {
            if (material.HasProperty("_Color")) return material.GetColor("_Color");
            if (material.HasProperty("_BaseColor")) return material.GetColor("_BaseColor");
            return Color.white;
        }

        /// <summary>
        /// Rec. 709 luminance weights, clamped to 0..1; example: pure green gives 0.7152.
        /// </summary>
        private static float MaterialLuminance(Color color)
        {
            return Mathf.Clamp01(color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f);
        }

        /// <summary>
        /// Component-wise product of all four channels.
        /// </summary>
        private static Color MultiplyColors(Color left, Color right)
        {
            return new Color(left.r * right.r, left.g * right.g, left.b * right.b, left.a * right.a);
        }

        /// <summary>
        /// Creates the bloom material, hidden mask camera and mask target on first use, and
        /// rebuilds the mask when the camera's pixel size changes; returns false only when a shader
        /// cannot be loaded from Resources.
        /// </summary>
        private bool EnsureResources()
        {
            if (_bloomMaterial == null)
            {
                Shader bloomShader = Resources.Load<Shader>("WeaponOnlyBloom");
                _maskShader = Resources.Load<Shader>("WeaponOnlyBloomMask");
                // Both shaders are needed; if either is missing nothing is created and the frame
                // passes through.
                if (bloomShader == null || _maskShader == null)
                {
                    if (!_missingShaderErrorLogged)
                    {
                        Debug.LogError("[WeaponOnlyBloom] Bloom shaders could not be loaded from Resources.", this);
                        _missingShaderErrorLogged = true;
                    }
                    return false;
                }

                _bloomMaterial = new Material(bloomShader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            if (_maskCamera == null)
            {
                GameObject cameraObject = new GameObject("WeaponBloomMaskCamera")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _maskCamera = cameraObject.AddComponent<Camera>();
                // Kept disabled so it renders only when RenderWeaponMask calls it.
                _maskCamera.enabled = false;
            }

            if (_maskTexture == null || _maskTexture.width != _camera.pixelWidth || _maskTexture.height != _camera.pixelHeight)
            {
                ReleaseMaskTexture();
                // Matches the main camera's pixel size, at least 1, with a 24-bit depth buffer so
                // mask pixels line up with the frame.
                _maskTexture = new RenderTexture(Mathf.Max(1, _camera.pixelWidth), Mathf.Max(1, _camera.pixelHeight),
                    24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "WeaponBloomMask",
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _maskTexture.Create();
            }

            return true;
        }

        /// <summary>
        /// Renders only the weapon into _maskTexture from the main camera's view: active renderers
        /// move to BloomMaskLayer for one replacement-shader render and back afterwards; returns
        /// false when none was active.
        /// </summary>
        private bool RenderWeaponMask()
        {
            MeshRenderer[] renderers = _weapon.SkinnedMeshRenderers;
            if (_originalLayers.Length != renderers.Length)
            {
                _originalLayers = new int[renderers.Length];
            }

            // CopyFrom takes the main camera's projection and settings; the lines after override
            // what the mask needs: same pose, layer 31 only, transparent clear, this target, and
            // no depth texture, HDR, MSAA or occlusion culling.
            _maskCamera.CopyFrom(_camera);
            _maskCamera.enabled = false;
            _maskCamera.transform.SetPositionAndRotation(
                _camera.transform.position,
                _camera.transform.rotation);
            // 0x80000000 is bit 31, matching BloomMaskLayer.
            _maskCamera.cullingMask = unchecked((int)0x80000000);
            _maskCamera.clearFlags = CameraClearFlags.SolidColor;
            _maskCamera.backgroundColor = Color.clear;
            _maskCamera.targetTexture = _maskTexture;
            _maskCamera.depthTextureMode = DepthTextureMode.None;
            _maskCamera.allowHDR = false;
            _maskCamera.allowMSAA = false;
            _maskCamera.useOcclusionCulling = false;

            int maskedRendererCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                // The layer is recorded for every slot, inactive ones included, so the restore
                // loop can walk the whole array.
                _originalLayers[i] = renderer != null ? renderer.gameObject.layer : -1;
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;

                renderer.gameObject.layer = BloomMaskLayer;
                maskedRendererCount++;
            }

            if (maskedRendererCount == 0)
            {
                RestoreRendererLayers(renderers);
                return false;
            }

            // The main camera's depth texture reaches the mask shader as _WeaponBloomSceneDepth
            // with a valid flag of 1 or 0; the earlier global values are saved to restore
            // afterwards.
            Texture previousSceneDepth = Shader.GetGlobalTexture(SceneDepthId);
            Texture previousCameraDepth = Shader.GetGlobalTexture(CameraDepthTextureName);
            float previousDepthValid = Shader.GetGlobalFloat(SceneDepthValidId);
            Shader.SetGlobalTexture(SceneDepthId, previousCameraDepth);
            Shader.SetGlobalFloat(SceneDepthValidId, previousCameraDepth != null ? 1f : 0f);
            if (previousCameraDepth == null && !_missingDepthWarningLogged)
            {
                Debug.LogWarning("[WeaponOnlyBloom] Camera depth texture is unavailable; weapon bloom may not be occluded by hands.", this);
                _missingDepthWarningLogged = true;
            }

            try
            {
                // The RenderType tag of each renderer's shader picks the matching subshader of the
                // mask shader.
                _maskCamera.RenderWithShader(_maskShader, "RenderType");
            }
            finally
            {
                // Puts layers and globals back even if rendering throws, so the weapon is never
                // left on layer 31.
                RestoreRendererLayers(renderers);
                Shader.SetGlobalTexture(SceneDepthId, previousSceneDepth);
                Shader.SetGlobalFloat(SceneDepthValidId, previousDepthValid);
            }

            return true;
        }

        /// <summary>
        /// Only slots with a recorded layer of 0 or more are restored; -1 marks a null renderer.
        /// </summary>
        private void RestoreRendererLayers(MeshRenderer[] renderers)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && _originalLayers[i] >= 0)
                {
                    renderers[i].gameObject.layer = _originalLayers[i];
                }
            }
        }

        /// <summary>
        /// Release frees the GPU memory, and Destroy removes the object itself.
        /// </summary>
        private void ReleaseMaskTexture()
        {
            if (_maskTexture == null) return;

            _maskTexture.Release();
            Destroy(_maskTexture);
            _maskTexture = null;
        }

        /// <summary>
        /// Each field is nulled so EnsureResources rebuilds it on the next render.
        /// </summary>
        private void DestroyResources()
        {
            ReleaseMaskTexture();

            if (_bloomMaterial != null)
            {
                Destroy(_bloomMaterial);
                _bloomMaterial = null;
            }

            if (_maskCamera != null)
            {
                Destroy(_maskCamera.gameObject);
                _maskCamera = null;
            }
        }
    }
}
