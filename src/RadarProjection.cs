using UnityEngine;

/// <summary>World XZ → Minimap UI using map bounds + world yaw (Map prefab rotation).</summary>
public struct RadarProjection
{
    public Vector3 BoundsMin;
    public Vector3 BoundsMax;
    public Vector3 Center;
    /// <summary>Should match MapRoot.transform.eulerAngles.y when using RadarMapCalibration.BuildFromMapRoot.</summary>
    public float WorldYaw;
    public float UiMapWidth;
    public float UiMapHeight;
    /// <summary>Если > 0 — используется вместо max(sizeX, sizeZ) как размер мира, покрываемый картой.</summary>
    public float WorldCover;

    /// <summary>
    /// The result is an offset from the map centre in UI units, not a position measured from a
    /// corner.
    /// </summary>
    public Vector2 WorldToMapUI(Vector3 worldPos)
    {
        Vector3 delta = worldPos - Center;
        // Rotating by -WorldYaw undoes the map's rotation, which puts the delta into map-local
        // axes.
        Vector3 rotated = Quaternion.Euler(0f, -WorldYaw, 0f) * delta;

        float sizeX = Mathf.Max(BoundsMax.x - BoundsMin.x, 0.001f);
        float sizeZ = Mathf.Max(BoundsMax.z - BoundsMin.z, 0.001f);
        // These bounds are unpadded. WorldCover lets the caller supply the padded size instead.
        float worldCover = WorldCover > 0.001f ? WorldCover : Mathf.Max(sizeX, sizeZ);
        // One uniform scale is applied to both axes. For example, a 400 x 300 UI with cover 200
        // gives 2 units per metre.
        float scale = Mathf.Max(UiMapWidth, UiMapHeight, 0.001f) / worldCover;

        return new Vector2(rotated.x * scale, rotated.z * scale);
    }
}
