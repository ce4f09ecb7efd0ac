/*
 * Spawns bullet-impact prefabs chosen by a surface index, places them on real geometry, plays a
 * matching impact sound and tracks each spawned object so Clear can destroy it when the map
 * closes. RegisterImpactPrefabs must run first; until then both RPC entry points do nothing.
 * SpawnFromRpcIndex snaps the effect onto the surface found by a short raycast and parents it
 * there. SpawnParticlesOnlyFromRpcIndex leaves the effect at the given point with only its
 * particle renderers on.
 */
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Controls;

public static class BulletHoleManager
{
    /// <summary>
    /// Every effect spawned through Spawn or SpawnParticlesOnly is appended here, and only Clear
    /// removes entries.
    /// </summary>
    private static LinkedList<GameObject> _active =  new LinkedList<GameObject>();

    // Impact prefabs by index: concrete, wood, metal, flesh, sand, water, glass.
    private static GameObject[] _impactPrefabsByIndex;
    /// <summary>
    /// Holds the clips found for each impact index; a search that found nothing is stored as null,
    /// so the prefab is not searched again.
    /// </summary>
    private static readonly Dictionary<int, AudioClip[]> _clipCacheByImpactIndex = new Dictionary<int, AudioClip[]>();

    /// <summary>
    /// Indices must match the RPC bullet index.
    /// </summary>
    public static void RegisterImpactPrefabs(
        GameObject concrete,
        GameObject wood,
        GameObject metal,
        GameObject flesh,
        GameObject sand,
        GameObject water,
        GameObject glass)
    {
        _impactPrefabsByIndex = new[]
        {
            concrete,
            wood,
            metal,
            flesh,
            sand,
            water,
            glass
        };
        // Clips are cached by index, so a new prefab set makes the old entries stale.
        _clipCacheByImpactIndex.Clear();
    }

    public static void SpawnFromRpcIndex(int idx, Vector3 pos, Vector3 normal)
    {
        if (_impactPrefabsByIndex == null || _impactPrefabsByIndex.Length == 0)
            return;
        // An unknown index falls back to slot 0 instead of being dropped.
        if (idx < 0 || idx >= _impactPrefabsByIndex.Length)
            idx = 0;
        var go = _impactPrefabsByIndex[idx];
        if (go == null)
            return;
        // A near-zero normal can't be normalised or turned into a rotation, so the hit is dropped.
        if (normal.sqrMagnitude < 0.0001f)
            return;
        normal.Normalize();

        Transform surfaceParent = null;
        // Slot 3 (flesh) skips the surface probe and is placed at the reported point with no
        // parent.
        if (idx != 3)
        {
            // Raycast along the ray into the hit, so we get the collider under the point (some walls miss pointing "+normal"/тонкий бокс).
            Vector3 traceFrom = pos + normal * 0.06f;
            Vector3 traceDir = -normal;
            // The probe starts 0.06 above the point and runs 0.18 against the normal, so it
            // reaches surfaces up to 0.12 behind the point; if it hits nothing, no effect is
            // spawned.
            if (!Physics.Raycast(traceFrom, traceDir, out RaycastHit hit, 0.18f, ~0, QueryTriggerInteraction.Ignore))
                return;
            // Lifts the effect 0.003 off the surface that was hit and adopts that surface's own
            // normal.
            pos = hit.point + hit.normal * 0.003f;
            normal = hit.normal;
            // Parenting to the hit collider makes the effect move with that object.
            surfaceParent = hit.collider.transform;
        }

        // Turns the prefab's +Z axis to point along the surface normal.
        var rot = Quaternion.FromToRotation(Vector3.forward, normal);
        Spawn(go, pos, rot, surfaceParent);
    }

    /// <summary>Удалённые игроки: только эмиссия партикла без декалей/рикошет-коллайдера в префабе.</summary>
    public static void SpawnParticlesOnlyFromRpcIndex(int idx, Vector3 pos, Vector3 normal)
    {
        if (_impactPrefabsByIndex == null || _impactPrefabsByIndex.Length == 0)
            return;
        if (idx < 0 || idx >= _impactPrefabsByIndex.Length)
            idx = 0;
        var go = _impactPrefabsByIndex[idx];
        if (go == null)
            return;
        var rot = Quaternion.FromToRotation(Vector3.forward, normal);
        SpawnParticlesOnly(go, pos, rot, null);
    }

    public static GameObject SpawnParticlesOnly(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent)
    {
        if (prefab == null)
            return null;
        var fx = Object.Instantiate(prefab, pos, rot);
        fx.name = prefab.name;
        fx.transform.SetParent(parent);
        // Inactive children are included; a renderer stays enabled only if it is a
        // ParticleSystemRenderer, so meshes and decals in the prefab are hidden.
        var renderers = fx.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
            renderers[i].enabled = renderers[i] is ParticleSystemRenderer;
        PlayImpactSound(fx, prefab, pos);
        _active.AddLast(fx);
        var glifetime = fx.AddComponent<GrenadeVfxLifetime>();
        glifetime.Begin(5f);
        return fx;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent)
    {
        var fx = Object.Instantiate(prefab, pos, rot);
        fx.name = prefab.name;
        fx.transform.SetParent(parent);
        PlayImpactSound(fx, prefab, pos);
        _active.AddLast(fx);
        return fx;
    }

    private static void PlayImpactSound(GameObject spawned, GameObject prefab, Vector3 pos)
    {
        // If the spawned instance has its own impact behaviour, that behaviour plays the sound and
        // the cache path below is skipped.
        var hitFx = spawned.GetComponentInChildren<TallaFen.TS.Effects.HitParticleBehaviour>(true);
        if (hitFx != null)
        {
            hitFx.PlayImpactSound();
            return;
        }

        int impactIdx = TallaFen.TS.Gameplay.GameManager.GetBulletImpactIndex(prefab);
        // On a cache miss the prefab's HitParticleBehaviour clips are tried first, then the clip
        // of the first AudioSource in the prefab.
        if (!_clipCacheByImpactIndex.TryGetValue(impactIdx, out var clips))
        {
            var hitForClips = prefab.GetComponentInChildren<TallaFen.TS.Effects.HitParticleBehaviour>(true);
            clips = hitForClips != null ? hitForClips.SurfaceParticleSoundEffects : null;
            if ((clips == null || clips.Length == 0))
            {
                var source = prefab.GetComponentInChildren<AudioSource>(true);
                if (source != null && source.clip != null)
                    clips = new[] { source.clip };
            }
            _clipCacheByImpactIndex[impactIdx] = clips;
        }
        if (clips == null || clips.Length == 0)
            return;

        AudioClip clip = clips[Random.Range(0, clips.Length)];
        if (clip != null)
            TallaFen.TS.Player.PlayerWeapon.PlayDisposableWorldOneShot(clip, 0.9f, pos, 1f, 24f);
    }

    /// <summary>Очистка всех действий во время закрытия карты</summary>
    public static void Clear()
    {
        // The != null test uses Unity's check, so objects already destroyed elsewhere are skipped.
        foreach (var go in _active) if (go != null) Object.Destroy(go);
        _active.Clear();
        _clipCacheByImpactIndex.Clear();
    }
}
