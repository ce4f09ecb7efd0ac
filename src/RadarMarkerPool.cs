/*
 * Keeps one UI Image marker per player id, created under the template image's parent and reused
 * across frames. Each frame the caller runs BeginIteration, calls GetOrCreate for each player to
 * show, then calls EndIteration, which destroys markers whose ids were not requested; id -1 is
 * never removed that way.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pool of marker Image instances, keyed by playerId (‑1 for local player).
/// </summary>
public class RadarMarkerPool
{
    /// <summary>
    /// Null when no template was given, in which case new markers stay at the scene root.
    /// </summary>
    private readonly Transform parent;
    private readonly int maxSize;
    private readonly Dictionary<int, Image> markers = new Dictionary<int, Image>();
    private readonly HashSet<int> usedThisFrame = new HashSet<int>();

    public RadarMarkerPool(Image templateImage, int maxSize)
    {
        this.maxSize = maxSize;
        if (templateImage != null)
            parent = templateImage.transform.parent;
    }

    public void Register(Image img, int id)
    {
        if (img == null) return;
        // Overwrites any image already held for the id without destroying it; registered images
        // count toward maxSize.
        markers[id] = img;
    }

    public Image GetOrCreate(int playerId)
    {
        usedThisFrame.Add(playerId);

        if (markers.TryGetValue(playerId, out Image existing))
        {
            if (existing != null) existing.gameObject.SetActive(true);
            return existing;
        }

        // Returns null for a new id once the pool holds maxSize entries, so callers must handle
        // null.
        if (markers.Count >= maxSize) return null; // pool is full

        var go = new GameObject($"Marker_{playerId}");
        if (parent != null) go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        markers[playerId] = img;
        return img;
    }

    public void BeginIteration()
    {
        usedThisFrame.Clear();
    }

    public void EndIteration()
    {
        // Remove markers for players who left (not used this frame, and not local player -1)
        if (usedThisFrame.Count == 0) return;

        // Ids are collected first because the dictionary cannot be modified while it is being
        // enumerated.
        List<int> toRemove = new List<int>();
        foreach (var kv in markers)
        {
            if (kv.Key == -1) continue; // local player — always keep
            if (!usedThisFrame.Contains(kv.Key))
                toRemove.Add(kv.Key);
        }

        for (int i = 0; i < toRemove.Count; i++)
            Remove(toRemove[i]);
    }

    public void Remove(int playerId)
    {
        if (playerId == -1) return; // never remove local player marker
        if (!markers.TryGetValue(playerId, out Image img)) return;
        markers.Remove(playerId);
        if (img != null) Object.Destroy(img.gameObject);
    }

    public IEnumerable<int> GetIds() => markers.Keys;

    public void Clear()
    {
        // The local marker's GameObject is kept alive, but its entry is still dropped from the
        // dictionary.
        foreach (var kv in markers)
            if (kv.Key != -1 && kv.Value != null)
                Object.Destroy(kv.Value.gameObject);
        markers.Clear();
    }
}
