/*
 * Works out the world-space XZ rectangle a radar minimap should cover, plus the yaw to rotate it
 * by. Build tries several sources in a fixed order and returns the first that succeeds, run
 * through FinalizeResult, or a fixed invalid default if none does. The order is active map mesh
 * vertices, then spawn points, then every map mesh including inactive ones, then active renderer
 * bounds. The mesh and renderer passes find candidate roots with FindMapRoots and grow shared
 * min/max values through AccumulatePoint before WriteBoundsResult pads the size. BuildFromMapRoot
 * is a separate entry point that measures one given root's renderers, filtered by name.
 */
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class RadarMapCalibration
{
    /// <summary>
    /// Sizes hold padded extents, while BoundsMin and BoundsMax hold the unpadded XZ corners with Y
    /// forced to 0.
    /// </summary>
    public struct Result
    {
        public bool IsValid;
        public Vector3 Center;
        /// <summary>Legacy alias for max(SizeX, SizeZ) — prefer SizeX / SizeZ.</summary>
        public float Size;
        public float SizeX;
        public float SizeZ;
        /// <summary>
        /// Y Euler angle of the map root in degrees, or 0 when the result comes from spawns.
        /// </summary>
        public float WorldYaw;
        public Vector3 BoundsMin;
        public Vector3 BoundsMax;
    }

    /// <summary>
    /// preferSpawns only matters when no active map mesh is found, since the active-mesh pass
    /// always runs first; the padding factor goes to every source and each clamps it to at least 1.
    /// </summary>
    public static Result Build(MapSettings mapSettings, bool preferSpawns, float spawnPaddingMultiplier)
    {
        // Returned with IsValid false when every source fails, so the flag, not the sizes, marks a
        // failed calibration.
        Result empty = new Result
        {
            IsValid = false,
            Center = Vector3.zero,
            Size = 120f,
            SizeX = 120f,
            SizeZ = 120f,
            WorldYaw = 0f,
            BoundsMin = new Vector3(-50f, 0f, -50f),
            BoundsMax = new Vector3(50f, 0f, 50f)
        };

        Result mapBuild;
        if (TryFromActiveMapMeshes(mapSettings, spawnPaddingMultiplier, out mapBuild))
            return FinalizeResult(mapBuild);

        Result spawns;
        if (preferSpawns && TryFromSpawns(spawnPaddingMultiplier, out spawns))
            return FinalizeResult(spawns);

        Result meshes;
        // Unlike the first pass, this one also reads inactive children and skinned meshes, so it
        // can succeed where the active pass found nothing.
        if (TryFromMapMeshes(mapSettings, spawnPaddingMultiplier, out meshes))
            return FinalizeResult(meshes);

        Result renderers;
        // Last resort: world-axis bounding boxes of active renderers, which are looser than
        // vertex-based extents for rotated meshes.
        if (TryFromActiveRenderers(mapSettings, spawnPaddingMultiplier, out renderers))
            return FinalizeResult(renderers);

        return empty;
    }

    /// <summary>World XZ bounds of the map root's play-area renderers + transform.eulerAngles.y.</summary>
    public static Result BuildFromMapRoot(GameObject mapRoot, float paddingMultiplier = 1.08f)
    {
        Result invalid = new Result
        {
            IsValid = false,
            Center = Vector3.zero,
            Size = 120f,
            SizeX = 120f,
            SizeZ = 120f,
            WorldYaw = 0f,
            BoundsMin = new Vector3(-50f, 0f, -50f),
            BoundsMax = new Vector3(50f, 0f, 50f)
        };
        if (mapRoot == null) return invalid;

        // Padding never drops below 1.01, so the result is always at least 1% larger than the
        // measured area; the default 1.08 widens a 100-unit span to 108.
        float pad = Mathf.Max(1.01f, paddingMultiplier);
        Bounds b = default;
        bool hasBounds = false;
        // Includes renderers on inactive GameObjects, but skips disabled renderers, name-filtered
        // decor and renderers that are neither MeshRenderer nor SkinnedMeshRenderer.
        foreach (Renderer rend in mapRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (rend == null || !rend.enabled) continue;
            if (!IsMapPlayAreaRenderer(rend)) continue;
            if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
            // The first accepted renderer seeds the box, so the world origin of a default Bounds
            // is never pulled into it.
            if (!hasBounds)
            {
                b = rend.bounds;
                hasBounds = true;
            }
            else
                b.Encapsulate(rend.bounds);
        }

        if (!hasBounds) return invalid;

        float minX = b.min.x;
        float maxX = b.max.x;
        float minZ = b.min.z;
        float maxZ = b.max.z;
        // Example: bounds x from -30 to 70 with pad 1.08 give Center.x 20 and SizeX 108, while
        // BoundsMin/Max keep the unpadded -30 and 70.
        Result result = new Result
        {
            IsValid = true,
            Center = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f),
            SizeX = Mathf.Max((maxX - minX) * pad, 1f),
            SizeZ = Mathf.Max((maxZ - minZ) * pad, 1f),
            WorldYaw = mapRoot.transform.eulerAngles.y,
            BoundsMin = new Vector3(minX, 0f, minZ),
            BoundsMax = new Vector3(maxX, 0f, maxZ)
        };
        // Size is set after the initializer because it needs the already clamped SizeX and SizeZ.
        result.Size = Mathf.Max(result.SizeX, result.SizeZ);
        Debug.Log($"[RadarSize] Calibration.BuildFromMapRoot pad={pad:F3} worldXZ=({maxX - minX:F3} x {maxZ - minZ:F3}) padded=({result.SizeX:F3} x {result.SizeZ:F3}) sizeMax={result.Size:F3} center={result.Center} yaw={result.WorldYaw:F1} root={mapRoot.name}");
        return result;
    }

    /// <summary>
    /// MapPrefab часто содержит горы, деревья и декор, которые не видно на экране карты.
    /// Такие объекты по имени исключаются из bounds радара.
    /// </summary>
    private static bool IsMapPlayAreaRenderer(Renderer renderer)
    {
        if (renderer == null) return false;

        string rendererName = renderer.name ?? string.Empty;
        string tfName = renderer.transform == null ? string.Empty : renderer.transform.name ?? string.Empty;
        // Matching is a case-insensitive substring test on the combined names, so "Floor_Stone" is
        // rejected by "stone" even though it contains "floor".
        string n = (rendererName + " " + tfName).ToLowerInvariant();

        if (n.Contains("mountain")) return false;
        if (n.Contains("rock")) return false;
        if (n.Contains("stone")) return false;
        if (n.Contains("tree")) return false;
        if (n.Contains("bush")) return false;
        if (n.Contains("prop")) return false;
        if (n.Contains("deco")) return false;
        if (n.Contains("decoration")) return false;
        if (n.Contains("cliff")) return false;
        if (n.Contains("crate")) return false;
        if (n.Contains("barrel")) return false;
        if (n.Contains("wall")) return false;
        if (n.Contains("building")) return false;
        if (n.Contains("house")) return false;
        if (n.Contains("bridge")) return false;
        if (n.Contains("foliage")) return false;

        // Terrain pieces survive only when also named as map, floor or ground: "TerrainGround" is
        // kept, "Terrain_Hills" is dropped.
        if (n.Contains("terrain"))
        {
            if (!n.Contains("map") && !n.Contains("floor") && !n.Contains("ground"))
                return false;
        }

        // Anything not matched above counts as play area, so objects with unrecognised names still
        // widen the bounds.
        return true;
    }

    private static Result FinalizeResult(Result result)
    {
        // Invalid results pass through untouched.
        if (!result.IsValid) return result;
        // An axis of 0.01 or less falls back to the old Size, then Size is recomputed as the
        // larger axis so it always agrees with the final SizeX and SizeZ.
        if (result.SizeX <= 0.01f) result.SizeX = result.Size;
        if (result.SizeZ <= 0.01f) result.SizeZ = result.Size;
        result.Size = Mathf.Max(result.SizeX, result.SizeZ);
        return result;
    }

    private static bool TryFromSpawns(float spawnPaddingMultiplier, out Result result)
    {
        result = default;
        GameManager gm = GameManager.instance;
        if (gm == null) return false;

        List<GameObject> spawns = new List<GameObject>();
        // Spawns from all three lists are pooled with nulls dropped; a point repeated across lists
        // does not change the box.
        if (gm.RedTeamSpawns != null) spawns.AddRange(gm.RedTeamSpawns.Where(s => s != null));
        if (gm.BlueTeamSpawns != null) spawns.AddRange(gm.BlueTeamSpawns.Where(s => s != null));
        if (gm.DeathMatchSpawns != null) spawns.AddRange(gm.DeathMatchSpawns.Where(s => s != null));
        // At least two spawns are needed to span any area.
        if (spawns.Count < 2) return false;

        Vector3 min = spawns[0].transform.position;
        Vector3 max = min;
        foreach (GameObject spawn in spawns)
        {
            Vector3 p = spawn.transform.position;
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        // Example: spawns spanning x -20..30 and z 0..10 with padding 1.2 give sizeX 60 and sizeZ
        // 12, centered at (5, 0, 5).
        float sizeX = (max.x - min.x) * Mathf.Max(1f, spawnPaddingMultiplier);
        float sizeZ = (max.z - min.z) * Mathf.Max(1f, spawnPaddingMultiplier);
        // Fails when both padded spans are at most 1, as when every spawn sits on nearly the same
        // point.
        if (sizeX <= 1f && sizeZ <= 1f) return false;

        Vector3 center = (min + max) * 0.5f;
        // Spawns carry no map rotation, so the yaw is 0.
        result = new Result
        {
            IsValid = true,
            Center = new Vector3(center.x, 0f, center.z),
            SizeX = Mathf.Max(sizeX, 1f),
            SizeZ = Mathf.Max(sizeZ, 1f),
            Size = Mathf.Max(sizeX, sizeZ),
            WorldYaw = 0f,
            BoundsMin = new Vector3(min.x, 0f, min.z),
            BoundsMax = new Vector3(max.x, 0f, max.z)
        };
        return true;
    }

    private static bool TryFromActiveMapMeshes(MapSettings mapSettings, float paddingMultiplier, out Result result)
    {
        result = default;
        float pad = Mathf.Max(1f, paddingMultiplier);
        List<Transform> roots = FindMapRoots(mapSettings);
        if (roots.Count == 0) return false;

        bool hasBounds = false;
        float minX = 0f;
        float maxX = 0f;
        float minZ = 0f;
        float maxZ = 0f;
        float mapWorldYaw = 0f;

        foreach (Transform root in roots)
        {
            // Inactive roots are skipped; with several active roots the yaw of the last one
            // processed wins.
            if (root == null || !root.gameObject.activeInHierarchy) continue;
            mapWorldYaw = root.eulerAngles.y;

            // Only active children are listed, and IsMapGeometryRenderer further drops players,
            // weapons, UI and non-MeshRenderers.
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!IsMapGeometryRenderer(renderer)) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // Vertex data gives a tight fit; renderers without a usable mesh fall back to the
                // corners of their world bounding box.
                if (filter != null && filter.sharedMesh != null)
                    AccumulateMeshVertices(filter.transform, filter.sharedMesh, ref hasBounds, ref minX, ref maxX, ref minZ, ref maxZ);
                else
                    AccumulateBoundsXZ(renderer.bounds, ref hasBounds, ref minX, ref maxX, ref minZ, ref maxZ);
            }
        }

        if (!hasBounds) return false;
        return WriteBoundsResult(minX, maxX, minZ, maxZ, mapWorldYaw, pad, out result);
    }

    private static bool TryFromMapMeshes(MapSettings mapSettings, float paddingMultiplier, out Result result)
    {
        result = default;
        float pad = Mathf.Max(1f, paddingMultiplier);
        List<Transform> roots = FindMapRoots(mapSettings);
        if (roots.Count == 0) return false;

        bool hasBounds = false;
        float minX = 0f;
        float maxX = 0f;
        float minZ = 0f;
        float maxZ = 0f;
        // Yaw comes from the first root regardless of how many roots follow.
        float mapWorldYaw = roots[0].eulerAngles.y;

        foreach (Transform root in roots)
        {
            if (root == null) continue;
            // Inactive children are included and no name or component filter applies, so every
            // mesh under the roots widens the box.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                AccumulateMeshVertices(filter.transform, filter.sharedMesh, ref hasBounds, ref minX, ref maxX, ref minZ, ref maxZ);
            }
            // Skinned meshes are measured from their shared mesh transformed by the renderer's
            // transform, not from the animated pose.
            foreach (SkinnedMeshRenderer skinnedRenderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinnedRenderer == null || skinnedRenderer.sharedMesh == null) continue;
                AccumulateMeshVertices(skinnedRenderer.transform, skinnedRenderer.sharedMesh, ref hasBounds, ref minX, ref maxX, ref minZ, ref maxZ);
            }
        }

        if (!hasBounds) return false;
        return WriteBoundsResult(minX, maxX, minZ, maxZ, mapWorldYaw, pad, out result);
    }

    private static bool WriteBoundsResult(float minX, float maxX, float minZ, float maxZ, float mapWorldYaw, float pad, out Result result)
    {
        // Both axes are padded by the same factor and clamped to at least 1; e.g. minX -40, maxX
        // 60 and pad 1.1 give worldWidthX 110 and center x 10.
        float worldWidthX = Mathf.Max((maxX - minX) * pad, 1f);
        float worldHeightZ = Mathf.Max((maxZ - minZ) * pad, 1f);
        Vector3 center = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);

        result = new Result
        {
            IsValid = true,
            Center = center,
            SizeX = worldWidthX,
            SizeZ = worldHeightZ,
            Size = Mathf.Max(worldWidthX, worldHeightZ),
            WorldYaw = mapWorldYaw,
            BoundsMin = new Vector3(minX, 0f, minZ),
            BoundsMax = new Vector3(maxX, 0f, maxZ)
        };
        return true;
    }

    private static void AccumulateBoundsXZ(Bounds bounds, ref bool has, ref float minX, ref float maxX, ref float minZ, ref float maxZ)
    {
        AccumulatePoint(bounds.min, ref has, ref minX, ref maxX, ref minZ, ref maxZ);
        AccumulatePoint(bounds.max, ref has, ref minX, ref maxX, ref minZ, ref maxZ);
        // The two mixed corners use Y 0, which is harmless because only X and Z are accumulated.
        AccumulatePoint(new Vector3(bounds.min.x, 0f, bounds.max.z), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
        AccumulatePoint(new Vector3(bounds.max.x, 0f, bounds.min.z), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
    }

    private static void AccumulatePoint(Vector3 world, ref bool has, ref float minX, ref float maxX, ref float minZ, ref float maxZ)
    {
        // The first point seeds both min and max, so the callers' zero initial values never leak
        // into the result.
        if (!has)
        {
            minX = maxX = world.x;
            minZ = maxZ = world.z;
            has = true;
            return;
        }
        if (world.x < minX) minX = world.x;
        if (world.x > maxX) maxX = world.x;
        if (world.z < minZ) minZ = world.z;
        if (world.z > maxZ) maxZ = world.z;
    }

    private static bool IsMapGeometryRenderer(Renderer r)
    {
        // Renderers that are disabled or whose GameObject is inactive are rejected up front.
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return false;
        Transform t = r.transform;
        // Anything under a player, movement controller or dropped weapon pickup is excluded,
        // however deep in the hierarchy.
        if (t.GetComponentInParent<PlayerStats>() != null) return false;
        if (t.GetComponentInParent<PlayerMovementController>() != null) return false;
        if (t.GetComponentInParent<DroppedWeaponPickup>() != null) return false;
        // NameToLayer returns -1 when no "UI" layer exists, in which case the layer check is
        // skipped.
        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer >= 0 && t.gameObject.layer == uiLayer) return false;
        string n = t.name.ToLowerInvariant();
        if (n.Contains("player") || n.Contains("weapon") || n.Contains("bullet") || n.Contains("ragdoll")) return false;
        // After all filters only MeshRenderer passes, so skinned and other renderer types are left
        // out of these passes.
        return r is MeshRenderer;
    }

    private static void AccumulateMeshVertices(
        Transform meshTransform,
        Mesh mesh,
        ref bool has,
        ref float minX,
        ref float maxX,
        ref float minZ,
        ref float maxZ)
    {
        if (mesh == null || meshTransform == null) return;

        // Vertex arrays cannot be read from non-readable meshes, so four corners of the local
        // bounds box are transformed instead.
        if (!mesh.isReadable)
        {
            Bounds lb = mesh.bounds;
            AccumulatePoint(meshTransform.TransformPoint(lb.min), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
            AccumulatePoint(meshTransform.TransformPoint(lb.max), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
            AccumulatePoint(meshTransform.TransformPoint(new Vector3(lb.min.x, 0f, lb.max.z)), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
            AccumulatePoint(meshTransform.TransformPoint(new Vector3(lb.max.x, 0f, lb.min.z)), ref has, ref minX, ref maxX, ref minZ, ref maxZ);
            return;
        }

        Vector3[] vertices = mesh.vertices;
        if (vertices == null || vertices.Length == 0) return;

        // Every vertex is transformed to world space, so the object's rotation and scale are
        // reflected exactly, at a cost that grows with vertex count.
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 world = meshTransform.TransformPoint(vertices[i]);
            if (!has)
            {
                minX = maxX = world.x;
                minZ = maxZ = world.z;
                has = true;
                continue;
            }
            if (world.x < minX) minX = world.x;
            if (world.x > maxX) maxX = world.x;
            if (world.z < minZ) minZ = world.z;
            if (world.z > maxZ) maxZ = world.z;
        }
    }

    private static List<Transform> FindMapRoots(MapSettings mapSettings)
    {
        List<Transform> roots = new List<Transform>();
        Scene activeScene = SceneManager.GetActiveScene();

        // Takes roots whose name contains the prefab name, which also matches an instantiated copy
        // named like "<prefab>(Clone)".
        if (mapSettings != null && mapSettings.MapPrefab != null)
        {
            string prefabName = mapSettings.MapPrefab.name;
            GameObject[] roots0 = activeScene.GetRootGameObjects();
            foreach (GameObject candidate in roots0)
            {
                if (candidate == null) continue;
                if (candidate.name.Contains(prefabName) || candidate.name.StartsWith(prefabName))
                    roots.Add(candidate.transform);
            }
        }

        // Without a name match, every scene root holding any mesh filter or skinned mesh, active
        // or not, becomes a candidate.
        if (roots.Count == 0)
        {
            GameObject[] roots0 = activeScene.GetRootGameObjects();
            foreach (GameObject candidate in roots0)
            {
                if (candidate == null) continue;
                if (candidate.GetComponentInChildren<MeshFilter>(true) != null
                    || candidate.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                    roots.Add(candidate.transform);
            }
        }

        return roots;
    }

    private static bool TryFromActiveRenderers(MapSettings mapSettings, float paddingMultiplier, out Result result)
    {
        result = default;
        float pad = Mathf.Max(1f, paddingMultiplier);
        // There is no early return for zero roots: the loop does nothing and hasBounds stays
        // false.
        List<Transform> roots = FindMapRoots(mapSettings);

        bool hasBounds = false;
        float minX = 0f;
        float maxX = 0f;
        float minZ = 0f;
        float maxZ = 0f;
        float mapWorldYaw = 0f;

        foreach (Transform root in roots)
        {
            if (root == null || !root.gameObject.activeInHierarchy) continue;
            mapWorldYaw = root.eulerAngles.y;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer r in renderers)
            {
                if (!IsMapGeometryRenderer(r)) continue;
                // Uses each renderer's world-aligned bounding box, so a rotated mesh yields a box
                // larger than its true footprint.
                AccumulateBoundsXZ(r.bounds, ref hasBounds, ref minX, ref maxX, ref minZ, ref maxZ);
            }

            // Stops at the first root that contributed bounds, so later roots are ignored and the
            // yaw is that root's.
            if (hasBounds) break;
        }

        if (!hasBounds) return false;
        return WriteBoundsResult(minX, maxX, minZ, maxZ, mapWorldYaw, pad, out result);
    }
}
