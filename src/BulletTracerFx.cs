/*
 * Draws a short-lived tracer between two world points for each shot, made of a wide orange glow
 * line under a narrow yellow core line. Spawn checks GameManager settings, rents a LineRenderer
 * pair from a pool and styles both lines from the same GameManager values. It then starts a
 * coroutine on a hidden runner, which returns the pair to the pool after the configured duration.
 * All lines share one material, textured from GameManager or with a generated soft streak. The
 * root object and the runner survive scene loads, and both are rebuilt if either is lost.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using UnityEngine;

/// <summary>
/// Bullet tracer: glow + core world line from muzzle to ray end.
/// Lines are pooled worldspace <see cref="LineRenderer"/> objects on a DontDestroyOnLoad root.
/// </summary>
public static class BulletTracerFx
{
    private static Transform _root;
    private static readonly Queue<TracerPair> _pool = new Queue<TracerPair>();
    private static Material _sharedMaterial;
    private static Texture2D _fallbackTexture;
    private static BulletTracerRunner _runner;

    public static void Spawn(Vector3 from, Vector3 to, bool firstPerson, bool isPistol = false)
    {
        if (!ShouldShowTracers())
            return;
        // Segments shorter than about 0.39 units (squared length 0.15) are not drawn.
        if ((to - from).sqrMagnitude < 0.15f)
            return;

        GameManager gm = GameManager.instance;
        if (gm == null || !gm.BulletTracersEnabled)
            return;

        EnsureRoot();
        TracerPair pair = RentTracer();
        ConfigureLine(pair.Glow, from, to, firstPerson, isPistol, gm, true);
        ConfigureLine(pair.Core, from, to, firstPerson, isPistol, gm, false);

        // The duration never drops below 0.08 seconds, whatever GameManager holds.
        float duration = Mathf.Max(0.08f, gm.BulletTracerDuration);
        _runner.StartCoroutine(HoldAndRecycle(pair, duration));
    }

    private static void EnsureRoot()
    {
        // A static class can't run coroutines, so the root carries an empty MonoBehaviour that
        // only hosts them.
        if (_root != null && _runner != null)
            return;
        var go = new GameObject("BulletTracerFx");
        Object.DontDestroyOnLoad(go);
        _root = go.transform;
        _runner = go.AddComponent<BulletTracerRunner>();
    }

    private static TracerPair RentTracer()
    {
        // Pairs whose renderers were destroyed are dropped from the queue, not reused; when none
        // is usable, a fresh pair is built under the root.
        while (_pool.Count > 0)
        {
            var pair = _pool.Dequeue();
            if (pair != null && pair.Glow != null && pair.Core != null)
            {
                pair.Glow.gameObject.SetActive(true);
                pair.Core.gameObject.SetActive(true);
                return pair;
            }
        }
        return new TracerPair(CreateLine("TracerGlow"), CreateLine("TracerCore"));
    }

    private static LineRenderer CreateLine(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // View alignment keeps the flat line facing the camera from any angle.
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCapVertices = 6;
        lr.numCornerVertices = 4;
        lr.positionCount = 2;
        return lr;
    }

    private static void ConfigureLine(
        LineRenderer lr,
        Vector3 from,
        Vector3 to,
        bool firstPerson,
        bool isPistol,
        GameManager gm,
        bool glow)
    {
        // The pistol multiplier is floored at 0.1, so a zero or negative setting can't collapse
        // the line.
        float pistolMul = isPistol ? Mathf.Max(0.1f, gm.BulletTracerPistolWidthMultiplier) : 1f;
        float baseWidth = firstPerson ? 0.0025f : 0.0020f;
        float w = Mathf.Max(0.002f, gm.BulletTracerWidth);
        // Example: first person, GameManager width 0.004, not a pistol: glow is max(0.0025, 0.004)
        // = 0.004 at the start and 0.0022 at the end; the core is 0.004 × 0.28 = 0.00112 at the
        // start and about 0.00073 at the end.
        float lineWidth = Mathf.Max(baseWidth, w) * pistolMul;

        if (!glow)
            lineWidth *= firstPerson ? 0.28f : 0.30f;
        lr.startWidth = lineWidth;
        lr.endWidth = lineWidth * (glow ? 0.55f : 0.65f);
        lr.SetPosition(0, from);
        lr.SetPosition(1, to);

        Color startColor = glow
            ? new Color(1f, 0.340f, 0.015f, 0.95f)
            : new Color(1f, 0.760f, 0.240f, 1f);
        lr.startColor = startColor;
        lr.endColor = new Color(startColor.r, startColor.g, startColor.b, startColor.a);

        lr.material = GetSharedMaterial(gm.BulletTracerTexture);
        // The core always sorts one above its glow, and first-person lines at 40/41 sort above
        // third-person lines at 0/1.
        lr.sortingOrder = firstPerson ? (glow ? 40 : 41) : (glow ? 0 : 1);
    }

    private static Material GetSharedMaterial(Texture2D texture)
    {
        // Built once; Sprites/Default is tried first, then Unlit/Transparent.
        if (_sharedMaterial == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Transparent");
            _sharedMaterial = new Material(shader);
        }
        // The texture is set on the single shared material, so every tracer on screen shows
        // whichever texture was assigned last.
        _sharedMaterial.mainTexture = texture != null ? texture : (Texture)GetFallbackTexture();
        return _sharedMaterial;
    }

    private static Texture2D GetFallbackTexture()
    {
        if (_fallbackTexture != null)
            return _fallbackTexture;

        const int w = 64;
        const int h = 16;
        _fallbackTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
        _fallbackTexture.wrapMode = TextureWrapMode.Clamp;
        _fallbackTexture.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < h; y++)
        {
            // across is 0 on the top and bottom rows and near 1 in the middle, and the 0.55 power
            // widens the bright band; e.g. row 4: 4/15 ≈ 0.267, 1 − 0.467 = 0.533, raised to 0.55
            // ≈ 0.71.
            float across = 1f - Mathf.Abs((y / (float)(h - 1)) - 0.5f) * 2f;
            across = Mathf.Pow(across, 0.55f);
            for (int x = 0; x < w; x++)
            {
                float along = x / (float)(w - 1);
                // Soft ends so the tracer reads as a short streak, not a hard tube.
                float along01 = 1f - Mathf.Abs(along - 0.5f) * 2f;
                // Alpha is the product of both ramps, so it fades to zero at every edge and peaks
                // in the center.
                float a = Mathf.Clamp01(along01 * across);
                _fallbackTexture.SetPixel(x, y, new Color(1f, 0.94f, 0.62f, a));
            }
        }
        _fallbackTexture.Apply();
        return _fallbackTexture;
    }

    private static IEnumerator HoldAndRecycle(TracerPair tracer, float duration)
    {
        // Waits in real time, so tracers are recycled on schedule even when Time.timeScale is
        // slowed or zero.
        yield return new WaitForSecondsRealtime(duration);
        Recycle(tracer);
    }

    private static void Recycle(TracerPair tracer)
    {
        if (tracer == null || tracer.Glow == null || tracer.Core == null)
            return;
        tracer.Glow.gameObject.SetActive(false);
        tracer.Core.gameObject.SetActive(false);
        // The pool keeps at most 40 pairs; any pair returned beyond that is destroyed.
        if (_pool.Count < 40)
            _pool.Enqueue(tracer);
        else
        {
            Object.Destroy(tracer.Glow.gameObject);
            Object.Destroy(tracer.Core.gameObject);
        }
    }

    public static bool ShouldShowTracers()
    {
        return true;
    }

    /// <summary>
    /// Glow and core are rented, activated and recycled together as one unit.
    /// </summary>
    private sealed class TracerPair
    {
        public readonly LineRenderer Glow;
        public readonly LineRenderer Core;

        public TracerPair(LineRenderer glow, LineRenderer core)
        {
            Glow = glow;
            Core = core;
        }
    }

    private sealed class BulletTracerRunner : MonoBehaviour { }
}
