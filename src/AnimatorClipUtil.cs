/*
 * Looks up animation clips and Animator states by name, and plays, times or checks them.
 * Name-to-hash lookups go through a per-Animator cache. The cache is built on first use from the
 * controller's clips and holds only clip names that are also state names on layer 0. On a cache
 * miss, callers hash the name directly and confirm it with HasState. Lengths come from the runtime
 * controller's clip list. Playing checks read both current and next clip info, so a clip that is
 * the target of a running transition also counts as playing.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AnimatorClipUtil
{
    /// <summary>
    /// Returns the length in seconds of the first controller clip whose name matches exactly, or 0
    /// when there is no such clip or no controller.
    /// </summary>
    public static float GetClipLength(Animator animator, string clipName)
    {
        var clip = FindClip(animator, clipName);
        return clip != null ? clip.length : 0f;
    }

    /// <summary>
    /// Runs three widening passes and stops at the first one that yields more than 0.01 seconds: an
    /// exact clip name, then any clip whose name hashes to the same value as the given name, then a
    /// case-insensitive substring match.
    /// </summary>
    public static float GetReloadStateLength(Animator animator, string triggerOrStateName, int layer = 0)
    {
        if (animator == null || string.IsNullOrEmpty(triggerOrStateName))
            return 0f;

        float best = GetClipLength(animator, triggerOrStateName);
        if (best > 0.01f)
            return best;

        int triggerHash = ResolveStateHash(animator, triggerOrStateName);
        if (triggerHash == 0)
            triggerHash = Animator.StringToHash(triggerOrStateName);

        var clips = animator.runtimeAnimatorController?.animationClips;
        if (clips != null)
        {
            foreach (var clip in clips)
            {
                if (clip == null)
                    continue;
                int hash = ResolveStateHash(animator, clip.name);
                if (hash == 0)
                    hash = Animator.StringToHash(clip.name);
                if (hash == triggerHash)
                    best = Mathf.Max(best, clip.length);
            }
        }

        if (best > 0.01f)
            return best;

        // In the last pass, any clip whose lowercased name contains the given name or the word
        // reload counts, and the longest wins; for example, clips ak_reload_fast at 1.2 s and
        // ak_reload_long at 2.5 s both match, and 2.5 is returned.
        string lower = triggerOrStateName.ToLowerInvariant();
        if (animator.runtimeAnimatorController?.animationClips != null)
        {
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null)
                    continue;
                string cn = clip.name.ToLowerInvariant();
                if (cn.Contains(lower) || cn.Contains("reload"))
                    best = Mathf.Max(best, clip.length);
            }
        }

        return best;
    }

    public static bool IsClipPlaying(Animator animator, string clipName, int layer = 0)
    {
        if (animator == null || string.IsNullOrEmpty(clipName))
            return false;

        var current = animator.GetCurrentAnimatorClipInfo(layer);
        for (int i = 0; i < current.Length; i++)
        {
            if (current[i].clip != null && current[i].clip.name == clipName)
                return true;
        }

        var next = animator.GetNextAnimatorClipInfo(layer);
        for (int i = 0; i < next.Length; i++)
        {
            if (next[i].clip != null && next[i].clip.name == clipName)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A clip that is not playing on the layer counts as finished; otherwise the current state's
    /// normalized time must reach 0.98, so a loop that has run past its end also reads as finished.
    /// </summary>
    public static bool IsClipFinished(Animator animator, string clipName, int layer = 0)
    {
        if (!IsClipPlaying(animator, clipName, layer))
            return true;

        var info = animator.GetCurrentAnimatorStateInfo(layer);
        return info.normalizedTime >= 0.98f;
    }

    public static bool PlayClip(Animator animator, string clipName, float normalizedTime = 0f, float transition = 0.08f, int layer = 0)
    {
        if (animator == null || string.IsNullOrEmpty(clipName))
            return false;

        // A cache miss is accepted only if the raw name hash exists as a state on the requested
        // layer; cached hashes were checked against layer 0 only.
        int hash = ResolveStateHash(animator, clipName);
        if (hash == 0)
        {
            hash = Animator.StringToHash(clipName);
            if (!animator.HasState(layer, hash))
                return false;
        }

        // With no start offset and a near-zero transition, the state is played directly and
        // Update(0f) applies its first pose in the same frame; any other case cross-fades over the
        // given duration from the given normalized time.
        if (normalizedTime <= 0f && transition <= 0.001f)
        {
            animator.Play(hash, layer, 0f);
            animator.Update(0f);
            return true;
        }

        animator.CrossFade(hash, transition, layer, normalizedTime);
        return true;
    }

    /// <summary>
    /// Returns the state hash when the name is a state on the layer, and 0 otherwise or for null or
    /// empty input, which is why HasState compares against 0.
    /// </summary>
    public static int TryGetStateHash(Animator animator, string name, int layer = 0)
    {
        if (animator == null || string.IsNullOrEmpty(name))
            return 0;
        int hash = ResolveStateHash(animator, name);
        if (hash != 0 && animator.HasState(layer, hash))
            return hash;
        hash = Animator.StringToHash(name);
        return animator.HasState(layer, hash) ? hash : 0;
    }

    public static bool HasState(Animator animator, string stateName, int layer = 0)
    {
        return TryGetStateHash(animator, stateName, layer) != 0;
    }

    /// <summary>
    /// Keyed by Animator instance ID; each entry is built once and never removed or rebuilt, so it
    /// reflects the controller the Animator had at its first lookup.
    /// </summary>
    static readonly Dictionary<int, Dictionary<string, int>> ClipToStateHashCache = new Dictionary<int, Dictionary<string, int>>();

    static int ResolveStateHash(Animator animator, string clipName)
    {
        int instanceId = animator.GetInstanceID();
        if (!ClipToStateHashCache.TryGetValue(instanceId, out var stateMap))
        {
            stateMap = BuildClipToStateMap(animator);
            ClipToStateHashCache[instanceId] = stateMap;
        }
        return stateMap.TryGetValue(clipName, out var hash) ? hash : 0;
    }

    static Dictionary<string, int> BuildClipToStateMap(Animator animator)
    {
        var map = new Dictionary<string, int>();
        if (animator == null)
            return map;

        var clips = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.animationClips : null;
        if (clips == null)
            return map;

        for (int i = 0; i < clips.Length; i++)
        {
            var clip = clips[i];
            if (clip == null || string.IsNullOrEmpty(clip.name))
                continue;
            int hash = Animator.StringToHash(clip.name);
            if (animator.HasState(0, hash))
                map[clip.name] = hash;
        }
        return map;
    }

    static AnimationClip FindClip(Animator animator, string clipName)
    {
        if (animator?.runtimeAnimatorController == null)
            return null;
        var clips = animator.runtimeAnimatorController.animationClips;
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null && clips[i].name == clipName)
                return clips[i];
        }
        return null;
    }
}
