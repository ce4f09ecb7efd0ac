/*
 * Defines an oriented box centred on the transform and rotated with it, whose size comes from the
 * object's scale or from zoneSize, and uses it for containment tests and for picking spawn points.
 * Each spawn method turns a world, random or slot-based position into local XZ and pulls it in to
 * 92% of the half extents with ClampLocalXZ. TryGetFloorPoint then casts a ray down to find ground
 * inside the footprint. The Get variants fall back to the centre or to a point just above the
 * bottom face, while the Try variants return false. Gizmos draw the box in the editor.
 */
using UnityEngine;

[ExecuteAlways]
public class BmZoneVolume : MonoBehaviour
{
    [Tooltip("Полный размер бокса по локальным осям.")]
    public Vector3 zoneSize = new Vector3(8f, 3f, 8f);
    [Tooltip("Если true — size = lossyScale (родитель), иначе localScale зоны.")]
    public bool useLossyScale;
    [Tooltip("Размер из scale объекта (localScale или lossyScale).")]
    public bool useTransformScale = true;

    /// <summary>
    /// Share of the half extents a spawn may use; with a size of 8 the half is 4, so spawns stay
    /// within ±3.68.
    /// </summary>
    const float SpawnEdgeMargin = 0.92f;

    [Tooltip("Луч вниз внутри колонки XZ зоны для привязки к полу.")]
    public bool raycastSnapToGround = true;
    public float raycastDownDistance = 16f;
    /// <summary>
    /// ~0 sets every bit, so by default the rays hit every layer.
    /// </summary>
    public LayerMask groundMask = ~0;

    public Vector3 EffectiveZoneSize
    {
        get
        {
            if (useTransformScale)
            {
                var scale = useLossyScale ? transform.lossyScale : transform.localScale;
                // Any scale component at or below 0.01 makes the property fall back to zoneSize.
                // Negative components count, since the test runs before Abs: a scale of (-1, 1, 1)
                // uses zoneSize.
                if (scale.x > 0.01f && scale.y > 0.01f && scale.z > 0.01f)
                    return new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            }

            return new Vector3(Mathf.Abs(zoneSize.x), Mathf.Abs(zoneSize.y), Mathf.Abs(zoneSize.z));
        }
    }

    public bool ContainsWorldPoint(Vector3 worldPosition)
    {
        var half = EffectiveZoneSize * 0.5f;
        // Only position and rotation are undone, so the offset stays in world-sized units along
        // the zone's axes, matching EffectiveZoneSize.
        var delta = Quaternion.Inverse(transform.rotation) * (worldPosition - transform.position);
        return Mathf.Abs(delta.x) <= half.x
               && Mathf.Abs(delta.y) <= half.y
               && Mathf.Abs(delta.z) <= half.z;
    }

    /// <summary>
    /// Height is ignored, so floor hits above or below the box still count when they fall within
    /// its footprint.
    /// </summary>
    public bool ContainsWorldPointXZ(Vector3 worldPosition)
    {
        var half = EffectiveZoneSize * 0.5f;
        var delta = Quaternion.Inverse(transform.rotation) * (worldPosition - transform.position);
        return Mathf.Abs(delta.x) <= half.x && Mathf.Abs(delta.z) <= half.z;
    }

    public Vector3 WorldToLocal(Vector3 world)
    {
        return Quaternion.Inverse(transform.rotation) * (world - transform.position);
    }

    public Vector3 LocalToWorld(Vector3 local)
    {
        return transform.position + transform.rotation * local;
    }

    /// <summary>Clamp local XZ so spawn stays inside the footprint (XZ only).</summary>
    public Vector3 ClampLocalXZ(float localX, float localZ, Vector3 half)
    {
        // For example, half.x 4 gives hx 3.68, and a localX of 5 is clamped to 3.68; the Y of the
        // result is always 0.
        float hx = half.x * SpawnEdgeMargin;
        float hz = half.z * SpawnEdgeMargin;
        return new Vector3(
            Mathf.Clamp(localX, -hx, hx),
            0f,
            Mathf.Clamp(localZ, -hz, hz));
    }

    /// <summary>Снап на пол по raycast; в воздухе — фолбэк на нижнюю грань.</summary>
    public Vector3 ClampSpawnPosition(Vector3 world)
    {
        var half = EffectiveZoneSize * 0.5f;
        var local = WorldToLocal(world);
        var clamped = ClampLocalXZ(local.x, local.z, half);
        if (TryGetFloorPoint(clamped.x, clamped.z, half, out var floor))
            return floor;

        // Used when no floor is hit: 0.05 above the bottom face. A height of 3 gives local y
        // -1.45.
        return LocalToWorld(new Vector3(clamped.x, -half.y + 0.05f, clamped.z));
    }

    /// <summary>
    /// Same path as ClampSpawnPosition, but with no fallback; position is left at default when no
    /// floor is found.
    /// </summary>
    public bool TryClampSpawnPosition(Vector3 world, out Vector3 position)
    {
        var half = EffectiveZoneSize * 0.5f;
        var local = WorldToLocal(world);
        var clamped = ClampLocalXZ(local.x, local.z, half);
        return TryGetFloorPoint(clamped.x, clamped.z, half, out position);
    }

    public Vector3 GetRandomPointOnTopSurface()
    {
        var half = EffectiveZoneSize * 0.5f;

        // The first 4 samples use 92% of the half extents and the other 12 use 55%, moving toward
        // the centre in case the edges lack ground.
        for (int attempt = 0; attempt < 16; attempt++)
        {
            float margin = attempt < 4 ? SpawnEdgeMargin : 0.55f;
            float lx = Random.Range(-half.x * margin, half.x * margin);
            float lz = Random.Range(-half.z * margin, half.z * margin);
            if (TryGetFloorPoint(lx, lz, half, out var floor))
                return floor;
        }

        if (TryGetFloorPoint(0f, 0f, half, out var center))
            return center;

        return LocalToWorld(new Vector3(0f, -half.y + 0.05f, 0f));
    }

    public bool TryGetRandomPointOnTopSurface(out Vector3 position)
    {
        var half = EffectiveZoneSize * 0.5f;

        for (int attempt = 0; attempt < 16; attempt++)
        {
            float margin = attempt < 4 ? SpawnEdgeMargin : 0.55f;
            float lx = Random.Range(-half.x * margin, half.x * margin);
            float lz = Random.Range(-half.z * margin, half.z * margin);
            if (TryGetFloorPoint(lx, lz, half, out position))
                return true;
        }

        return TryGetFloorPoint(0f, 0f, half, out position);
    }

    public Vector3 GetSpawnPointForSlot(int slot, float margin = 0.72f)
    {
        var half = EffectiveZoneSize * 0.5f;
        // The result is fixed for each slot. For slot 0, sin(0.4)≈0.389 and cos(0.9)≈0.622, so
        // with a half of 4 and a margin of 0.72, lx≈1.12 and lz≈1.79. The clamp only bites when
        // margin exceeds 0.92.
        float lx = Mathf.Sin((slot * 1.73f) + 0.4f) * half.x * margin;
        float lz = Mathf.Cos((slot * 2.11f) + 0.9f) * half.z * margin;
        var clamped = ClampLocalXZ(lx, lz, half);

        if (TryGetFloorPoint(clamped.x, clamped.z, half, out var floor))
            return floor;

        if (TryGetFloorPoint(0f, 0f, half, out floor))
            return floor;

        return LocalToWorld(new Vector3(clamped.x, -half.y + 0.05f, clamped.z));
    }

    public bool TryGetSpawnPointForSlot(int slot, out Vector3 position, float margin = 0.72f)
    {
        var half = EffectiveZoneSize * 0.5f;
        float lx = Mathf.Sin((slot * 1.73f) + 0.4f) * half.x * margin;
        float lz = Mathf.Cos((slot * 2.11f) + 0.9f) * half.z * margin;
        var clamped = ClampLocalXZ(lx, lz, half);
        // The centre is tried only when the slot point finds no floor.
        return TryGetFloorPoint(clamped.x, clamped.z, half, out position)
               || TryGetFloorPoint(0f, 0f, half, out position);
    }

    public bool TryGetFloorPoint(float localX, float localZ, Vector3 half, out Vector3 floor)
    {
        floor = default;
        // The coordinates are clamped again, so callers that pass raw coordinates still stay
        // inside the margin.
        var clamped = ClampLocalXZ(localX, localZ, half);
        localX = clamped.x;
        localZ = clamped.z;

        // Without a raycast, the result sits at the box's mid-height (local y 0).
        if (!raycastSnapToGround)
        {
            floor = LocalToWorld(new Vector3(localX, 0f, localZ));
            return ContainsWorldPointXZ(floor);
        }

        var worldXZ = LocalToWorld(new Vector3(localX, 0f, localZ));
        // The ray starts above the point by half the height, clamped to 0.35–2.5 along world up.
        // For a height of 3: start 1.5 up, dist 1.5 + 3 = 4.5, reaching 3 below the centre.
        float rayOriginUp = Mathf.Clamp(half.y, 0.35f, 2.5f);
        var origin = worldXZ + Vector3.up * rayOriginUp;
        float dist = rayOriginUp + Mathf.Clamp(half.y + 1.5f, 2.5f, 8f);
        var hits = Physics.RaycastAll(origin, Vector3.down, dist, groundMask, QueryTriggerInteraction.Ignore);
        if (hits != null && hits.Length > 0)
        {
            // RaycastAll returns hits in no set order, so they are sorted to take the nearest
            // (highest) surface first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                var p = hits[i].point;
                // A world-vertical ray can leave the local footprint when the zone is tilted, so
                // such hits are skipped.
                if (!ContainsWorldPointXZ(p))
                    continue;
                floor = p;
                return true;
            }
        }

        return false;
    }

    public Quaternion GetSpawnRotation()
    {
        var forward = transform.forward;
        forward.y = 0f;
        // When the zone faces nearly straight up or down, the flattened forward is near zero and
        // would be a degenerate LookRotation, so world forward is used.
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.forward;

        return Quaternion.LookRotation(forward.normalized, Vector3.up);
    }

    protected void DrawThickWireCube(Color wireColor, Color fillColor, int layers = 3)
    {
        Gizmos.color = fillColor;
        // A unit cube drawn through this matrix takes the zone's position, rotation and size.
        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, EffectiveZoneSize);
        Gizmos.DrawCube(Vector3.zero, Vector3.one);

        Gizmos.color = wireColor;
        for (int layer = 0; layer < layers; layer++)
        {
            // Each layer is 1.8% larger; 3 layers give scales of 1, 1.018 and 1.036, which
            // thickens the outline.
            float scale = 1f + (layer * 0.018f);
            Gizmos.matrix = Matrix4x4.TRS(
                transform.position,
                transform.rotation,
                EffectiveZoneSize * scale);
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }

        // Reset so that later gizmo drawing is not transformed.
        Gizmos.matrix = Matrix4x4.identity;
    }

    void OnDrawGizmos()
    {
        // Drawing is skipped when either of these two zone components is on the same object.
        if (GetComponent<TallaFen.TS.Gameplay.BmTeamSpawnZone>() != null || GetComponent<TallaFen.TS.Gameplay.BmBuyZone>() != null)
            return;

        DrawThickWireCube(
            new Color(0.3f, 0.8f, 0.3f, 0.85f),
            new Color(0.3f, 0.8f, 0.3f, 0.12f),
            layers: 3);
    }

    void OnDrawGizmosSelected()
    {
        if (GetComponent<TallaFen.TS.Gameplay.BmTeamSpawnZone>() != null || GetComponent<TallaFen.TS.Gameplay.BmBuyZone>() != null)
            return;

        DrawThickWireCube(
            new Color(0.2f, 1f, 0.4f, 1f),
            new Color(0.2f, 1f, 0.4f, 0.22f),
            layers: 4);
    }
}
