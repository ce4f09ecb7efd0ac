/*
 * Plays muzzle flash particle systems from per-prefab pools kept under one persistent root, so
 * repeated shots reuse instances. PlayAttached parents the instance to the gun's muzzle, while
 * Play places it in world space. Both rent an instance, position it, optionally set its layer and
 * pass it to StartEffect, which restarts it and schedules recycling on a runner component on the
 * root. Recycle stops and hides the instance and queues it again under the prefab id stored on its
 * tag component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pooled muzzle flash playback that does not instantiate/destroy particle systems per shot.
/// </summary>
public static class MuzzleFlashFx
{
    private static Transform _root;
    /// <summary>
    /// Keyed by the prefab's instance ID; each instance keeps that key on a MuzzleFlashPoolTag, so
    /// Recycle finds the right queue.
    /// </summary>
    private static readonly Dictionary<int, Queue<ParticleSystem>> Pools = new Dictionary<int, Queue<ParticleSystem>>();

    /// <summary>Emit at muzzle-local pose (first-person gun).</summary>
    public static void PlayAttached(ParticleSystem prefab, Transform muzzleAnchor, float lifetime, int renderLayer = -1)
    {
        if (prefab == null || muzzleAnchor == null)
            return;

        EnsureRoot();
        var instance = Rent(prefab);
        if (instance == null)
            return;

        Transform src = prefab.transform;
        Transform dst = instance.transform;
        // Local parenting keeps the flash on the muzzle and moving with the gun while it plays.
        dst.SetParent(muzzleAnchor, false);
        dst.localPosition = Vector3.zero;
        dst.localRotation = src.localRotation;
        dst.localScale = src.localScale;

        if (renderLayer >= 0)
            SetLayerRecursively(instance.gameObject, renderLayer);

        StartEffect(instance, lifetime, true);
    }

    /// <summary>Emit in world space (drone / third-person).</summary>
    public static void Play(ParticleSystem prefab, Vector3 position, Vector3 forward, float lifetime, int renderLayer = -1)
    {
        if (prefab == null)
            return;

        EnsureRoot();
        var instance = Rent(prefab);
        if (instance == null)
            return;

        Transform src = prefab.transform;
        Transform dst = instance.transform;
        dst.SetParent(_root, false);
        dst.position = position;
        // The aim direction is applied first and the prefab's own local rotation on top; a
        // near-zero forward falls back to the prefab's world rotation.
        dst.rotation = forward.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(forward.normalized) * src.localRotation
            : src.rotation;
        dst.localScale = src.localScale;

        if (renderLayer >= 0)
            SetLayerRecursively(instance.gameObject, renderLayer);

        StartEffect(instance, lifetime, false);
    }

    private static void StartEffect(ParticleSystem ps, float lifetime, bool detachOnRecycle)
    {
        if (!ps.gameObject.activeSelf)
            ps.gameObject.SetActive(true);

        var emission = ps.emission;
        emission.enabled = true;

        // Clear wipes particles left from the last use, and Emit(1) forces one particle at once
        // whatever the system's emission timing.
        ps.Clear(true);
        ps.Play(true);
        ps.Emit(1);

        var runner = _root.GetComponent<MuzzleFlashRunner>();
        if (runner == null)
            runner = _root.gameObject.AddComponent<MuzzleFlashRunner>();

        // Lifetime is floored at 0.08 seconds; the runner is added to the root the first time it
        // is needed.
        runner.ScheduleRecycle(ps, Mathf.Max(0.08f, lifetime), detachOnRecycle);
    }

    private static void SetLayerRecursively(GameObject obj, int layer)
    {
        obj.layer = layer;
        Transform t = obj.transform;
        for (int i = 0; i < t.childCount; i++)
            SetLayerRecursively(t.GetChild(i).gameObject, layer);
    }

    private static void EnsureRoot()
    {
        if (_root != null)
            return;
        var go = new GameObject("MuzzleFlashFx");
        Object.DontDestroyOnLoad(go);
        _root = go.transform;
    }

    private static ParticleSystem Rent(ParticleSystem prefab)
    {
        int id = prefab.GetInstanceID();
        if (!Pools.TryGetValue(id, out var queue))
        {
            queue = new Queue<ParticleSystem>();
            Pools[id] = queue;
        }

        // Instances destroyed while waiting in the queue are skipped.
        while (queue.Count > 0)
        {
            var cached = queue.Dequeue();
            if (cached != null)
                return cached;
        }

        const int maxPerPrefab = 12;
        if (queue.Count >= maxPerPrefab)
            return null;

        // New instances start inactive under the root and are tagged with the prefab id before
        // use.
        var instance = Object.Instantiate(prefab, _root);
        instance.name = prefab.name + "_pooled";
        instance.gameObject.SetActive(false);
        TagInstance(instance, id);
        return instance;
    }

    internal static void Recycle(ParticleSystem ps, bool detachFromParent)
    {
        if (ps == null)
            return;

        // Only flashes parented elsewhere are moved back under the root, so none is left on the
        // gun after recycling.
        if (detachFromParent && ps.transform.parent != null && ps.transform.parent != _root)
            ps.transform.SetParent(_root, false);

        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ps.gameObject.SetActive(false);

        // An instance without a tag gets id 0 and is left inactive without being pooled.
        int id = ps.GetComponent<MuzzleFlashPoolTag>()?.PrefabId ?? 0;
        if (id == 0)
            return;
        if (!Pools.TryGetValue(id, out var queue))
        {
            queue = new Queue<ParticleSystem>();
            Pools[id] = queue;
        }
        // A queue keeps at most 12 instances; any more are left inactive instead of queued.
        if (queue.Count < 12)
            queue.Enqueue(ps);
    }

    internal static void TagInstance(ParticleSystem instance, int prefabId)
    {
        var tag = instance.GetComponent<MuzzleFlashPoolTag>();
        if (tag == null)
            tag = instance.gameObject.AddComponent<MuzzleFlashPoolTag>();
        tag.PrefabId = prefabId;
    }

    private sealed class MuzzleFlashPoolTag : MonoBehaviour
    {
        public int PrefabId;
    }

    private sealed class MuzzleFlashRunner : MonoBehaviour
    {
        public void ScheduleRecycle(ParticleSystem ps, float delay, bool detachOnRecycle)
        {
            StartCoroutine(RecycleAfter(ps, delay, detachOnRecycle));
        }

        private static IEnumerator RecycleAfter(ParticleSystem ps, float delay, bool detachOnRecycle)
        {
            // Waits in scaled time, so slowing or pausing Time.timeScale delays recycling.
            yield return new WaitForSeconds(delay);
            MuzzleFlashFx.Recycle(ps, detachOnRecycle);
        }
    }
}
