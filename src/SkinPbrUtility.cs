/*
 * Resolves normal, metallic and occlusion maps for a weapon skin and applies them to materials.
 * Authored maps come first. Missing maps can be built on the CPU from the skin's albedo and kept
 * in a static cache until ClearGeneratedCache destroys them. RefreshLoadedWeaponMaterials walks
 * the weapons in the scene and either applies their skin through ResolveMaps and ApplyToMaterial,
 * or applies the default-material quality rules. The texture quality index is read from
 * PlayerPrefs on every use.
 */
using System.Collections.Generic;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// PBR карти скінів (normal / metallic / occlusion) з кешуванням згенерованих текстур.
/// Низькі якості: лише Albedo; середня — лише metallic;
/// вищі — normal + metallic + occlusion.
/// </summary>
public static class SkinPbrUtility
{
    /// <summary>
    /// Keyed by BuildCacheKey, so skins with the same albedo and the same four parameters share one
    /// generated set.
    /// </summary>
    private static readonly Dictionary<int, PbrMaps> GeneratedCache = new();

    /// <summary>
    /// The generated flag marks a cache entry whose textures were created here, so
    /// ClearGeneratedCache knows it owns and may destroy them.
    /// </summary>
    public struct PbrMaps
    {
        public Texture2D normalMap;
        public Texture2D metallicGlossMap;
        public Texture2D occlusionMap;
        public bool generated;
    }

    /// <summary>
    /// Defaults to 2 when the pref is unset and is clamped to 0–4. Example: a stored 7 reads as 4,
    /// and a stored -1 reads as 0.
    /// </summary>
    public static int CurrentQualityIndex => Mathf.Clamp(PlayerPrefs.GetInt("TextureQualityIndex", 2), 0, 4);

    public static PbrMaps ResolveMaps(Skin skin)
    {
        PbrMaps result = default;
        if (skin == null)
            return result;

        int qualityIndex = CurrentQualityIndex;
        // Below index 2 all maps stay null, so ApplyToMaterial clears normal, metallic and
        // occlusion.
        if (qualityIndex < 2)
            return result;

        if (qualityIndex == 2)
        {
            result.metallicGlossMap = skin.metallicGlossMap;
            // Generating here builds and caches all three maps even though only metallic is used,
            // so a later switch to a higher quality reuses them.
            if (result.metallicGlossMap == null && skin.autoGeneratePbrMaps && skin.skinTexture != null)
                result.metallicGlossMap = GenerateAndCache(skin).metallicGlossMap;
            return result;
        }

        result.normalMap = skin.normalMap;
        result.metallicGlossMap = skin.metallicGlossMap;
        result.occlusionMap = skin.occlusionMap;

        // Without the auto-generate flag or an albedo, only the authored maps are returned.
        if (!skin.autoGeneratePbrMaps || skin.skinTexture == null)
            return result;

        PbrMaps generated = GenerateAndCache(skin);
        if (result.normalMap == null)
            result.normalMap = generated.normalMap;
        if (result.metallicGlossMap == null)
            result.metallicGlossMap = generated.metallicGlossMap;
        if (result.occlusionMap == null)
            result.occlusionMap = generated.occlusionMap;
        // This copies the cache entry's flag, not whether any generated map was actually used.
        result.generated = generated.generated;

        return result;
    }

    /// <summary>
    /// The first call for a key generates the maps; later calls return the same texture instances.
    /// </summary>
    private static PbrMaps GenerateAndCache(Skin skin)
    {
        int key = BuildCacheKey(skin);
        if (GeneratedCache.TryGetValue(key, out PbrMaps cached))
            return cached;

        PbrMaps generated = GenerateFromAlbedo(skin);
        GeneratedCache[key] = generated;
        return generated;
    }

    private static PbrMaps GenerateFromAlbedo(Skin skin)
    {
        PbrMaps result = default;
        // The result is either the skin's own texture, if it is already a readable Texture2D, or a
        // new readable copy.
        Texture2D source = ToReadableTexture(skin.skinTexture);
        if (source == null)
            return result;

        result.normalMap = GenerateNormalMap(source, skin.normalStrength);
        result.metallicGlossMap = GenerateMetallicGlossMap(source, skin.metallic, skin.smoothness);
        result.occlusionMap = GenerateOcclusionMap(source, skin.occlusionStrength);
        result.generated = true;

        // Only the temporary copy is destroyed; the skin's own texture is left alone.
        if (source != skin.skinTexture)
            Object.Destroy(source);

        return result;
    }

    public static void ApplyToRenderer(Renderer renderer, Skin skin)
    {
        if (renderer == null || skin == null)
            return;

        PbrMaps maps = ResolveMaps(skin);
        // Renderer.materials gives this renderer its own material instances, so the edits do not
        // reach shared materials. The maps are resolved once and used for every slot.
        Material[] materials = renderer.materials;
        for (int i = 0; i < materials.Length; i++)
        {
            if (materials[i] == null)
                continue;

            ApplyToMaterial(materials[i], skin, maps);
        }
    }

    public static void ApplyDefaultMaterialQuality(GameObject root)
    {
        if (root == null)
            return;

        // True includes renderers on inactive children.
        ApplyDefaultMaterialQuality(root.GetComponentsInChildren<Renderer>(true));
    }

    public static void ApplyDefaultMaterialQuality(Renderer[] renderers)
    {
        if (renderers == null)
            return;

        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer renderer = renderers[r];
            if (renderer == null)
                continue;

            Material[] materials = renderer.materials;
            for (int m = 0; m < materials.Length; m++)
            {
                Material material = materials[m];
                if (material == null)
                    continue;

                // Looks for a metallic texture under _MetallicGlossMap first, then under
                // _MetallicMap.
                Texture metallicMap = material.HasProperty("_MetallicGlossMap") ? material.GetTexture("_MetallicGlossMap") : null;
                if (metallicMap == null && material.HasProperty("_MetallicMap"))
                    metallicMap = material.GetTexture("_MetallicMap");

                int qualityIndex = CurrentQualityIndex;
                // The metallic setup is stripped when quality is below 2 or no metallic texture is
                // bound. Example: quality 3 with a map skips the material. Quality 3 without a map
                // zeroes metallic but keeps smoothness. Quality 1 zeroes both.
                bool strippedCopperMap = qualityIndex < 2 || metallicMap == null;
                if (!strippedCopperMap)
                    continue;

                material.DisableKeyword("_METALLICGLOSSMAP");
                material.DisableKeyword("_METALLICMAP");
                if (material.HasProperty("_MetallicGlossMap"))
                    material.SetTexture("_MetallicGlossMap", null);
                if (material.HasProperty("_MetallicMap"))
                    material.SetTexture("_MetallicMap", null);
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", 0f);
                // At index 2 or above this writes back the current value unchanged; only lower
                // quality zeroes it.
                if (material.HasProperty("_Glossiness"))
                    material.SetFloat("_Glossiness", qualityIndex >= 2 ? material.GetFloat("_Glossiness") : 0f);
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", qualityIndex >= 2 ? material.GetFloat("_Smoothness") : 0f);
            }
        }
    }

    public static void ApplyToMaterial(Material mat, Skin skin, PbrMaps maps)
    {
        if (mat == null || skin == null)
            return;

        // Without a skin albedo, the material keeps its existing main texture.
        if (skin.skinTexture != null)
            mat.mainTexture = skin.skinTexture;

        if (maps.normalMap != null)
        {
            mat.EnableKeyword("_NORMALMAP");
            mat.SetTexture("_BumpMap", maps.normalMap);
            // Uses the raw normalStrength, not the 0.01–4 clamped value used when generating the
            // map.
            mat.SetFloat("_BumpScale", skin.normalStrength);
        }
        else
        {
            mat.DisableKeyword("_NORMALMAP");
            mat.SetTexture("_BumpMap", null);
        }

        // With a map bound, the metallic, smoothness and glossiness scalars are set to 1 on
        // whichever of them the shader has.
        if (maps.metallicGlossMap != null && CurrentQualityIndex >= 2)
        {
            mat.EnableKeyword("_METALLICGLOSSMAP");
            mat.SetTexture("_MetallicGlossMap", maps.metallicGlossMap);
            SetMaterialFloat(mat, "_Metallic", 1f);
            SetMaterialFloat(mat, "_Smoothness", 1f);
            SetMaterialFloat(mat, "_Glossiness", 1f);
        }
        else
        {
            mat.DisableKeyword("_METALLICGLOSSMAP");
            mat.DisableKeyword("_METALLICMAP");
            if (mat.HasProperty("_MetallicGlossMap"))
                mat.SetTexture("_MetallicGlossMap", null);
            if (mat.HasProperty("_MetallicMap"))
                mat.SetTexture("_MetallicMap", null);

            // Without a map, the skin scalars are clamped to 0–1 at index 2 or above, and are 0
            // below it. Example: metallic 1.4 becomes 1.
            float metallic = CurrentQualityIndex >= 2 ? Mathf.Clamp01(skin.metallic) : 0f;
            float smoothness = CurrentQualityIndex >= 2 ? Mathf.Clamp01(skin.smoothness) : 0f;
            SetMaterialFloat(mat, "_Metallic", metallic);
            SetMaterialFloat(mat, "_Glossiness", smoothness);
            SetMaterialFloat(mat, "_Smoothness", smoothness);
        }

        if (maps.occlusionMap != null)
        {
            mat.SetTexture("_OcclusionMap", maps.occlusionMap);
            mat.SetFloat("_OcclusionStrength", skin.occlusionStrength);
        }
        else
        {
            mat.SetTexture("_OcclusionMap", null);
        }
    }

    private static void SetMaterialFloat(Material material, string property, float value)
    {
        // Only properties the shader has are written, so one call covers shaders that use
        // _Glossiness, _Smoothness or both.
        if (material.HasProperty(property))
            material.SetFloat(property, value);
    }

    public static void RefreshLoadedWeaponMaterials()
    {
        var weapons = Object.FindObjectsByType<PlayerWeapon>(FindObjectsSortMode.None);
        for (int i = 0; i < weapons.Length; i++)
        {
            PlayerWeapon weapon = weapons[i];
            if (weapon == null)
                continue;

            // A negative skin id, no inventory, or an unknown id falls through to the
            // default-quality pass.
            if (weapon.CurrentWeaponSkinID >= 0 && Inventory.instance != null)
            {
                Skin skin = Inventory.instance.GetSkinById(weapon.CurrentWeaponSkinID);
                if (skin != null)
                {
                    ApplyWeaponMaterials(weapon, skin);
                    if (weapon.WorldModel != null)
                        ApplyGameObjectMaterials(weapon.WorldModel, skin);
                    // Skips the default-quality pass for a weapon whose skin was applied.
                    continue;
                }
            }

            Renderer[] renderers = weapon.SkinnedMeshRenderers;
            ApplyDefaultMaterialQuality(renderers);
        }

        var thirdPersonWeapons = Object.FindObjectsByType<ThirdPersonWeapon>(FindObjectsSortMode.None);
        for (int i = 0; i < thirdPersonWeapons.Length; i++)
        {
            // Third-person weapons only get the default-quality rules, never skin maps.
            if (thirdPersonWeapons[i] != null)
                ApplyDefaultMaterialQuality(thirdPersonWeapons[i].gameObject);
        }
    }

    private static void ApplyWeaponMaterials(PlayerWeapon weapon, Skin skin)
    {
        if (weapon == null || skin == null)
            return;

        MeshRenderer[] renderers = weapon.SkinnedMeshRenderers;
        if (renderers == null || renderers.Length == 0)
            renderers = weapon.GetComponentsInChildren<MeshRenderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
                ApplyToRenderer(renderers[i], skin);
        }
    }

    private static void ApplyGameObjectMaterials(GameObject root, Skin skin)
    {
        // Root is not null-checked here; the caller checks WorldModel first.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
            ApplyToRenderer(renderers[i], skin);
    }

    public static void ClearGeneratedCache()
    {
        // Entries cached after a failed readback have generated false and null maps, so nothing is
        // destroyed for them.
        foreach (PbrMaps map in GeneratedCache.Values)
        {
            if (!map.generated)
                continue;

            if (map.normalMap != null)
                Object.Destroy(map.normalMap);
            if (map.metallicGlossMap != null)
                Object.Destroy(map.metallicGlossMap);
            if (map.occlusionMap != null)
                Object.Destroy(map.occlusionMap);
        }
        GeneratedCache.Clear();
    }

    private static int BuildCacheKey(Skin skin)
    {
        // Unchecked lets the 17/31 combine wrap on overflow instead of throwing. A missing albedo
        // adds 0, and equal floats add equal hashes, so identical inputs give the same key.
        unchecked
        {
            int hash = 17;
            hash = hash * 31 + (skin.skinTexture != null ? skin.skinTexture.GetInstanceID() : 0);
            hash = hash * 31 + skin.normalStrength.GetHashCode();
            hash = hash * 31 + skin.metallic.GetHashCode();
            hash = hash * 31 + skin.smoothness.GetHashCode();
            hash = hash * 31 + skin.occlusionStrength.GetHashCode();
            return hash;
        }
    }

    private static Texture2D ToReadableTexture(Texture source)
    {
        if (source == null)
            return null;

        // A readable Texture2D is returned as is, and the caller must not destroy it.
        if (source is Texture2D tex && tex.isReadable)
            return tex;

        int w = Mathf.Max(1, source.width);
        int h = Mathf.Max(1, source.height);

        // Otherwise the source is blitted into a temporary 8-bit sRGB render target at its size
        // (at least 1×1) and read back into a new mipmapped texture that the caller owns.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(source, rt);

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D readable = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
        readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        readable.Apply();
        // Restores the previously active render target before the temporary one is released.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        return readable;
    }

    private static float SampleLuminance(Color c)
    {
        // Rec. 601 luma weights: pure red gives 0.299 and white gives 1.0.
        return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
    }

    private static float SampleHeight(Texture2D texture, int x, int y)
    {
        // Clamping repeats the border pixel for out-of-range samples. Example: x = -3 reads column
        // 0.
        x = Mathf.Clamp(x, 0, texture.width - 1);
        y = Mathf.Clamp(y, 0, texture.height - 1);
        return SampleLuminance(texture.GetPixel(x, y));
    }

    private static float LocalAverage(Texture2D texture, int x, int y, int radius)
    {
        float sum = 0f;
        int count = 0;
        // Box average of (2r+1)² clamped samples. Radius 2 gives 25 samples; a negative radius
        // runs no loop and returns 0.
        for (int j = -radius; j <= radius; j++)
        {
            for (int i = -radius; i <= radius; i++)
            {
                sum += SampleHeight(texture, x + i, y + j);
                count++;
            }
        }
        return sum / Mathf.Max(1, count);
    }

    /// <summary>Нормалі з градієнтів яскравості.</summary>
    private static Texture2D GenerateNormalMap(Texture2D albedo, float strength)
    {
        // Brightness is treated as height. Each pixel blends 1-pixel and 3-pixel central
        // differences (weights 0.7 and 0.3), scaled by the clamped strength times 1.35. The vector
        // (dx, dy, 1) is normalized and packed into 0–1. Example: with both differences equal to 1
        // and strength 1, dx is 1.35 and the normal is about (0.80, 0, 0.60), stored as r ≈ 0.90
        // and b ≈ 0.80. A flat area gives (0.5, 0.5, 1).
        int w = albedo.width;
        int h = albedo.height;
        // The linear flag stores values without sRGB conversion, as normal data needs.
        Texture2D normal = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
        strength = Mathf.Clamp(strength, 0.01f, 4f);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float left = SampleHeight(albedo, x - 1, y);
                float right = SampleHeight(albedo, x + 1, y);
                float down = SampleHeight(albedo, x, y - 1);
                float up = SampleHeight(albedo, x, y + 1);

                float longLeft = SampleHeight(albedo, x - 3, y);
                float longRight = SampleHeight(albedo, x + 3, y);
                float longDown = SampleHeight(albedo, x, y - 3);
                float longUp = SampleHeight(albedo, x, y + 3);

                float dx = ((left - right) * 0.7f + (longLeft - longRight) * 0.3f) * strength * 1.35f;
                float dy = ((down - up) * 0.7f + (longDown - longUp) * 0.3f) * strength * 1.35f;

                Vector3 n = new Vector3(dx, dy, 1f).normalized;
                Color c = new Color(
                    n.x * 0.5f + 0.5f,
                    n.y * 0.5f + 0.5f,
                    n.z * 0.5f + 0.5f,
                    1f);
                normal.SetPixel(x, y, c);
            }
        }

        // Keeps the texture readable and builds mips from the CPU pixels.
        normal.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        normal.wrapMode = TextureWrapMode.Repeat;
        normal.filterMode = FilterMode.Bilinear;
        return normal;
    }

    /// <summary>
    /// RGB = metallic, A = smoothness.
    /// </summary>
    private static Texture2D GenerateMetallicGlossMap(Texture2D albedo, float baseMetallic, float baseSmoothness)
    {
        // Metallic rises from the base toward 1 with colorfulness and contrast against the 5×5
        // neighbourhood. Smoothness adds small luminance and contrast terms to the base.
        int w = albedo.width;
        int h = albedo.height;
        Texture2D map = new Texture2D(w, h, TextureFormat.RGBA32, true, true);

        baseMetallic = Mathf.Clamp01(baseMetallic);
        baseSmoothness = Mathf.Clamp01(baseSmoothness);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color pixel = albedo.GetPixel(x, y);
                float lum = SampleLuminance(pixel);
                float chroma = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b)) - Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
                float local = LocalAverage(albedo, x, y, 2);
                float bump = Mathf.Abs(lum - local);

                // Насиченість кольору та локальний контраст підсилюють metallic.
                float metalBoost = Mathf.Clamp01(chroma * 0.55f + bump * 0.35f);
                // Example: a red pixel (1,0,0) on a uniform field has chroma 1 and bump 0, so the
                // boost is 0.55. With base metallic 0.2 the result is 0.2 + 0.8 × 0.55 = 0.64, and
                // base smoothness 0.5 becomes about 0.536.
                float metallic = Mathf.Clamp01(Mathf.Lerp(baseMetallic, 1f, metalBoost));
                float smoothness = Mathf.Clamp01(baseSmoothness + lum * 0.12f + bump * 0.22f);

                map.SetPixel(x, y, new Color(metallic, metallic, metallic, smoothness));
            }
        }

        map.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        map.wrapMode = TextureWrapMode.Repeat;
        map.filterMode = FilterMode.Bilinear;
        return map;
    }

    private static Texture2D GenerateOcclusionMap(Texture2D albedo, float strength)
    {
        int w = albedo.width;
        int h = albedo.height;
        Texture2D ao = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
        strength = Mathf.Clamp(strength, 0f, 2f);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float center = SampleHeight(albedo, x, y);
                float local = LocalAverage(albedo, x, y, 2);
                // A pixel darker than its 5×5 average counts as a cavity. Example: a local average
                // of 0.6 and a center of 0.5 give cavity 0.4, and strength 1 gives 1 - 0.4 × 0.8 =
                // 0.68. Pixels brighter than their surroundings stay 1.
                float cavity = Mathf.Clamp01((local - center) * 4f);
                float value = Mathf.Clamp01(1f - cavity * Mathf.Clamp(strength, 0f, 2f) * 0.8f);
                ao.SetPixel(x, y, new Color(value, value, value, 1f));
            }
        }

        // Two 3-tap passes make a 3×3 box blur. They run on the CPU pixels before the single Apply
        // uploads the result.
        BlurHorizontal(ao, 1);
        BlurVertical(ao, 1);

        ao.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        ao.wrapMode = TextureWrapMode.Repeat;
        ao.filterMode = FilterMode.Bilinear;
        return ao;
    }

    private static void BlurHorizontal(Texture2D tex, int radius)
    {
        int w = tex.width;
        int h = tex.height;
        // GetPixels returns row-major pixels (index x + y·w) that include the unapplied SetPixel
        // writes. Writing into a separate buffer keeps every sample reading unblurred input.
        Color[] pixels = tex.GetPixels();
        Color[] blurred = new Color[pixels.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color sum = Color.black;
                int count = 0;
                for (int i = -radius; i <= radius; i++)
                {
                    // Clamping repeats edge pixels, so count is always 2r+1. Example: at x = 0
                    // with radius 1, pixel 0 weighs 2/3 and pixel 1 weighs 1/3.
                    int sx = Mathf.Clamp(x + i, 0, w - 1);
                    sum += pixels[sx + y * w];
                    count++;
                }
                blurred[x + y * w] = sum / count;
            }
        }
        tex.SetPixels(blurred);
    }

    private static void BlurVertical(Texture2D tex, int radius)
    {
        int w = tex.width;
        int h = tex.height;
        Color[] pixels = tex.GetPixels();
        Color[] blurred = new Color[pixels.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color sum = Color.black;
                int count = 0;
                for (int j = -radius; j <= radius; j++)
                {
                    // The same edge rule as the horizontal pass, applied along columns.
                    int sy = Mathf.Clamp(y + j, 0, h - 1);
                    sum += pixels[x + sy * w];
                    count++;
                }
                blurred[x + y * w] = sum / count;
            }
        }
        tex.SetPixels(blurred);
    }
}
