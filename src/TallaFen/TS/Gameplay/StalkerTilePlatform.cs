/*
 * Colours and tracks groups of stage tile renderers, giving each active renderer across all
 * enabled instances one global tile index. Instances join a shared static list on enable, and
 * RebuildIndices walks that list in order, so numbering depends on enable order and renderer
 * order. Awake makes per-renderer material copies and fills in colliders; OnEnable and OnDisable
 * renumber, recolour and report the tile count through StalkerTileRoundState. Colouring happens
 * only while the active round stage is Stage3, with each index's colour taken from
 * StalkerTileRoundState. TryFindStandingTile maps a player's feet back to a global index through
 * the collider bounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Platform owns its tile colour. Materials are duplicated per renderer (not shared)
    /// so one tile never affects another in the same group (parent object).
    /// </summary>
    public class StalkerTilePlatform : MonoBehaviour
    {
        /// <summary>
        /// Each renderer is one tile, and its position in this array is the key into the collider,
        /// material and index arrays below.
        /// </summary>
        [SerializeField] private Renderer[] platforms;
        /// <summary>
        /// Kept parallel to platforms by slot; SyncPlatformColliderArray replaces it unless it
        /// already has exactly one non-null entry per renderer.
        /// </summary>
        [SerializeField] private Collider[] platformColliders;
        [SerializeField] private Image tileColorIndicator;
        [SerializeField] private float checkInterval = 0.12f;

        /// <summary>
        /// Global tile index per renderer slot, or -1 when the renderer is inactive or not yet
        /// numbered; filled by RebuildIndices.
        /// </summary>
        private int[] _rendererTileIndices;
        /// <summary>
        /// Per-renderer material copies, same length as platforms; a slot stays null where the
        /// renderer or its shared material was null.
        /// </summary>
        private Material[] _platformMaterials;
        /// <summary>
        /// One block reused for every renderer of this instance and handed to ApplyColorToRenderer.
        /// </summary>
        private MaterialPropertyBlock _colorBlock;
        public static float NextGlobalCheckTime;

        /// <summary>
        /// Enabled instances in the order they were enabled; that order decides which instance gets
        /// the lowest global indices.
        /// </summary>
        private static readonly List<StalkerTilePlatform> All = new List<StalkerTilePlatform>();

        public static int CountRegistered => All.Count;

        private void Awake()
        {
            StalkerTileRoundState.RegisterColorIndicator(tileColorIndicator);
            SyncPlatformColliderArray();
            _colorBlock = new MaterialPropertyBlock();
            EnsureUniqueMaterialsPerRenderer();
            // Leaves every slot at -1 until OnEnable runs RebuildIndices.
            EnsureRendererIndexArray();
        }

        /// <summary> Every platform quad needs its own collider; grouped scenes missed siblings. </summary>
        private void SyncPlatformColliderArray()
        {
            int n = platforms != null ? platforms.Length : 0;
            // With no renderers the authored collider array is left as it is.
            if (n <= 0) return;

            bool ok = false;
            if (platformColliders != null && platformColliders.Length == n)
            {
                int non = 0;
                for (int i = 0; i < n; i++)
                {
                    if (platformColliders[i] != null) non++;
                }
                // Since at most n entries can be non-null, this holds only when every slot is
                // filled; for example 4 renderers with 3 colliders assigned fails and triggers a
                // rebuild.
                ok = non >= n;
            }

            if (ok) return;

            // The rebuild replaces the whole array, so authored entries, including valid ones, are
            // looked up again.
            var arr = new Collider[n];
            for (int i = 0; i < n; i++)
            {
                arr[i] = FindPrimaryColliderForRenderer(platforms[i]);
                // A null renderer slot keeps a null collider.
                if (arr[i] == null && platforms[i] != null)
                    arr[i] = EnsureBoxColliderOnRenderer(platforms[i]);
            }

            platformColliders = arr;
        }

        /// <summary> Plane / cube tiles: add a box collider sized like the mesh so players actually land on them. </summary>
        private static Collider EnsureBoxColliderOnRenderer(Renderer r)
        {
            if (r == null) return null;
            // An existing BoxCollider is reused, so repeated calls don't stack extra colliders on
            // the same object.
            var col = r.GetComponent<BoxCollider>();
            if (col == null)
                col = r.gameObject.AddComponent<BoxCollider>();

            // Sizing happens only for mesh renderers with a mesh; any other renderer keeps the
            // BoxCollider's default size.
            if (r is MeshRenderer mr)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    // Mesh bounds are in the object's local space, as are the collider's center
                    // and size, so the box follows the mesh under any transform scale.
                    var b = mf.sharedMesh.bounds;
                    col.center = b.center;
                    col.size = b.size;
                }
            }

            // Forced solid so the trigger checks in TryFindStandingTile and IsOverStageTileField
            // count it.
            col.isTrigger = false;
            return col;
        }

        /// <summary> Find any collider that belongs to this tile (same object or nearby in the tile group). </summary>
        private static Collider FindPrimaryColliderForRenderer(Renderer r)
        {
            if (r == null) return null;
            // Search order is the renderer's own object, then its descendants including inactive
            // ones, then the parent's hierarchy.
            var col = r.GetComponent<Collider>();
            if (col != null) return col;
            col = r.GetComponentInChildren<Collider>(true);
            if (col != null) return col;

            // Sibling colliders under same parent (editor layouts put collider + mesh apart)
            var parent = r.transform.parent;
            // With the IsChildOf tests below, the only new match here is a collider on an ancestor
            // such as the parent itself; a collider on a separate sibling object fails the test.
            foreach (var c in parent != null ? parent.GetComponentsInChildren<Collider>(true) : System.Array.Empty<Collider>())
            {
                if (c == null) continue;
                if (c.transform == r.transform || c.transform.IsChildOf(r.transform) || r.transform.IsChildOf(c.transform))
                    return c;
            }

            return null;
        }

        private void EnsureRendererIndexArray()
        {
            int n = platforms != null ? platforms.Length : 0;
            // Reallocates only when the renderer count changed, but every call resets all slots to
            // -1.
            if (_rendererTileIndices == null || _rendererTileIndices.Length != n)
                _rendererTileIndices = new int[n];
            for (int i = 0; i < n; i++)
                _rendererTileIndices[i] = -1;
        }

        /// <summary>Editor may share one material on many quads — duplicate per renderer so each tile gets its own colour.</summary>
        private void EnsureUniqueMaterialsPerRenderer()
        {
            if (platforms == null || platforms.Length == 0)
                return;

            // Replaces the whole array; on a later call sharedMaterial is already the earlier
            // copy, so the new copy starts from it.
            _platformMaterials = new Material[platforms.Length];
            for (int i = 0; i < platforms.Length; i++)
            {
                var r = platforms[i];
                if (r == null) continue;
                var src = r.sharedMaterial;
                if (src == null) continue;
                _platformMaterials[i] = new Material(src);
                // Assigning the copy makes it this renderer's own material, so colour changes on
                // it reach no other renderer.
                r.material = _platformMaterials[i];
            }
        }

        private void OnEnable()
        {
            // Added before RebuildIndices so this instance gets numbered; re-enabling appends it
            // at the end, moving its indices after all others.
            All.Add(this);
            StalkerTileRoundState.RegisterColorIndicator(tileColorIndicator);
            // Copies are remade only when their count no longer matches the renderer count.
            if (_platformMaterials == null || _platformMaterials.Length != (platforms?.Length ?? 0))
                EnsureUniqueMaterialsPerRenderer();
            EnsureRendererIndexArray();
            SyncPlatformColliderArray();
            // Renumbers every registered instance, so indices of other platforms can shift as
            // well.
            RebuildIndices();
            ApplyOwnTileColor();
            StalkerTileRoundState.ReportStage3TileCountToServer();
        }

        private void OnDisable()
        {
            // Removed first so the rebuild numbers the remaining tiles from 0 without gaps and
            // RefreshColors recolours them under their new indices.
            All.Remove(this);
            RebuildIndices();
            RefreshColors();
            StalkerTileRoundState.ReportStage3TileCountToServer();
        }

        private static bool IsActiveRenderer(Renderer r)
        {
            return r != null && r.enabled && r.gameObject.activeInHierarchy;
        }

        public static void RebuildIndices()
        {
            // gi runs across all instances; for example two platforms with 3 and 2 active
            // renderers get 0 to 2 and 3 to 4, and an inactive renderer gets -1 without using up a
            // number.
            int gi = 0;
            for (int pi = 0; pi < All.Count; pi++)
            {
                var p = All[pi];
                if (p == null || p.platforms == null) continue;

                p.EnsureRendererIndexArray();

                for (int ri = 0; ri < p.platforms.Length; ri++)
                {
                    if (!IsActiveRenderer(p.platforms[ri]))
                    {
                        p._rendererTileIndices[ri] = -1;
                        continue;
                    }
                    p._rendererTileIndices[ri] = gi++;
                }
            }
        }

        public static int CountPlayableTiles()
        {
            int total = 0;
            for (int i = 0; i < All.Count; i++)
            {
                var p = All[i];
                if (p?.platforms == null) continue;
                for (int r = 0; r < p.platforms.Length; r++)
                {
                    if (IsActiveRenderer(p.platforms[r]))
                        total++;
                }
            }
            // At least 1 is returned even with no active tiles, so the result is never zero.
            return Mathf.Max(1, total);
        }

        public static void RefreshColors()
        {
            // Outside Stage3 tile colours are left untouched.
            if (StalkerTileRoundState.ActiveRoundStage != StalkerTileStage.Stage3)
                return;

            for (int i = 0; i < All.Count; i++)
            {
                var p = All[i];
                if (p == null) continue;
                // Copies are remade when the renderer count changed since they were made.
                if (p._platformMaterials == null || p._platformMaterials.Length != (p.platforms?.Length ?? 0))
                    p.EnsureUniqueMaterialsPerRenderer();
                p.ApplyOwnTileColor();
            }
        }

        /// <summary>
        /// Reads the cached index; on a miss it renumbers all instances once and reads again, so
        /// asking for an inactive renderer costs a full rebuild each time and still returns -1.
        /// </summary>
        public int GetGlobalTileIndex(int rendererIdx)
        {
            if (_rendererTileIndices != null &&
                rendererIdx >= 0 && rendererIdx < _rendererTileIndices.Length &&
                _rendererTileIndices[rendererIdx] >= 0)
            {
                return _rendererTileIndices[rendererIdx];
            }
            RebuildIndices();
            if (_rendererTileIndices != null &&
                rendererIdx >= 0 && rendererIdx < _rendererTileIndices.Length &&
                _rendererTileIndices[rendererIdx] >= 0)
            {
                return _rendererTileIndices[rendererIdx];
            }
            return -1;
        }

        private void ApplyOwnTileColor()
        {
            if (StalkerTileRoundState.ActiveRoundStage != StalkerTileStage.Stage3)
                return;

            if (platforms == null)
                return;

            for (int r = 0; r < platforms.Length; r++)
            {
                var rend = platforms[r];
                if (!IsActiveRenderer(rend))
                    continue;

                int gi = GetGlobalTileIndex(r);
                if (gi < 0)
                    continue;

                // The displayed colour index for gi, not gi itself, picks the palette entry.
                Color baseCol = StalkerTileRoundState.GetPaletteColor(
                    StalkerTileRoundState.ResolveDisplayedColorIndex(gi));

                // With the reveal flag on and a safe colour set, every tile whose displayed colour
                // differs from the safe one gets the danger tint instead.
                if (StalkerTileRoundState.DevRevealDangerTiles && StalkerTileRoundState.SafeColorIndex >= 0 &&
                    StalkerTileRoundState.ResolveDisplayedColorIndex(gi) != StalkerTileRoundState.SafeColorIndex)
                {
                    baseCol = StalkerTileRoundState.DevDangerTileTint;
                }
                // Falls back to rend.material when no copy exists for this slot.
                Material mat = _platformMaterials != null && r < _platformMaterials.Length
                    ? _platformMaterials[r]
                    : rend.material;
                StalkerTileRoundState.ApplyColorToRenderer(rend, mat, _colorBlock, baseCol);

                // Each collider tied to the tile is switched on and made solid whenever it is
                // coloured.
                var cols = CollectCollidersForRenderer(r);
                for (int c = 0; c < cols.Length; c++)
                {
                    if (cols[c] == null) continue;
                    cols[c].enabled = true;
                    // Solid ground — never use trigger tiles for standing (breaks jump grounding).
                    cols[c].isTrigger = false;
                }
            }
        }

        /// <summary>
        /// Merges the assigned collider with every collider under the renderer, inactive ones
        /// included, skipping duplicates; a new array is built on each call.
        /// </summary>
        private Collider[] CollectCollidersForRenderer(int rendererIdx)
        {
            var list = new List<Collider>();

            if (platformColliders != null && rendererIdx >= 0 && rendererIdx < platformColliders.Length &&
                platformColliders[rendererIdx] != null)
                list.Add(platformColliders[rendererIdx]);

            if (platforms != null && rendererIdx >= 0 && rendererIdx < platforms.Length &&
                platforms[rendererIdx] != null)
            {
                var cols = platforms[rendererIdx].GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] != null && !list.Contains(cols[i]))
                        list.Add(cols[i]);
                }
            }

            return list.ToArray();
        }

        /// <summary> True if the player is standing on a persistent Stage 3 tile collider. </summary>
        public static bool TryFindStandingTile(
            GameObject localGo,
            out int globalTileIndex,
            out bool onAnyTile,
            out bool overStageField)
        {
            // Outputs start at "no tile" so an early false leaves them defined; overStageField is
            // filled regardless of the result.
            globalTileIndex = -1;
            onAnyTile = false;
            overStageField = IsOverStageTileField(localGo);

            Vector3 feet = StalkerTileRoundState.GetPlayerFeet(localGo);
            StalkerTilePlatform best = null;
            int bestGi = -1;
            // Tracks the highest tile top seen so far, so stacked or overlapping tiles resolve to
            // the uppermost one.
            float bestTopY = float.MinValue;

            for (int i = 0; i < All.Count; i++)
            {
                var tile = All[i];
                if (tile == null || !tile.isActiveAndEnabled || tile.platformColliders == null)
                    continue;

                for (int c = 0; c < tile.platformColliders.Length; c++)
                {
                    Collider col = tile.platformColliders[c];
                    if (col == null || !col.enabled || col.isTrigger)
                        continue;

                    Bounds b = col.bounds;
                    // Feet count when within 0.08 of the footprint horizontally and from 0.55
                    // below the bottom to 2.2 above the top; a box spanning y 0 to 0.2 accepts
                    // feet y from -0.55 to 2.4.
                    const float xzPad = 0.08f;
                    const float yBelow = 0.55f;
                    const float yAbove = 2.2f;

                    if (feet.x < b.min.x - xzPad || feet.x > b.max.x + xzPad ||
                        feet.z < b.min.z - xzPad || feet.z > b.max.z + xzPad)
                        continue;
                    if (feet.y < b.min.y - yBelow || feet.y > b.max.y + yAbove)
                        continue;
                    // A tie in top height keeps the first collider found.
                    if (b.max.y <= bestTopY)
                        continue;

                    // A collider that maps to an inactive renderer yields -1 and is skipped
                    // without changing the best match.
                    int rendererIdx = tile.ResolveRendererIndexFromCollider(col);
                    int gi = tile.GetGlobalTileIndex(rendererIdx);
                    if (gi < 0)
                        continue;

                    bestTopY = b.max.y;
                    best = tile;
                    bestGi = gi;
                }
            }

            if (best != null && bestGi >= 0)
            {
                onAnyTile = true;
                globalTileIndex = bestGi;
                return true;
            }

            return false;
        }

        /// <summary> Inside the checker field footprint (before death at death plane). </summary>
        private static bool IsOverStageTileField(GameObject localGo)
        {
            // Builds one box enclosing every enabled solid tile collider of all active instances
            // and tests the feet against it.
            Vector3 feet = StalkerTileRoundState.GetPlayerFeet(localGo);
            bool hasAny = false;
            Bounds field = default;
            bool fieldInitialized = false;

            for (int i = 0; i < All.Count; i++)
            {
                var tile = All[i];
                if (tile == null || !tile.isActiveAndEnabled || tile.platformColliders == null)
                    continue;

                for (int c = 0; c < tile.platformColliders.Length; c++)
                {
                    Collider col = tile.platformColliders[c];
                    if (col == null || !col.enabled || col.isTrigger)
                        continue;

                    hasAny = true;
                    if (!fieldInitialized)
                    {
                        field = col.bounds;
                        fieldInitialized = true;
                    }
                    else
                    {
                        field.Encapsulate(col.bounds);
                    }
                }
            }

            if (!hasAny || !fieldInitialized)
                return false;

            // Expand grows the total size, so each face moves out by half the amount: 0.25 in x
            // and z, and 1.5 in y.
            field.Expand(new Vector3(0.5f, 3f, 0.5f));
            return field.Contains(feet);
        }

        /// <summary>
        /// Matches by transform first, then by slot in platformColliders clamped to the last
        /// renderer; anything unmatched maps to renderer 0.
        /// </summary>
        private int ResolveRendererIndexFromCollider(Collider col)
        {
            if (col == null || platforms == null)
                return 0;

            for (int r = 0; r < platforms.Length; r++)
            {
                var rend = platforms[r];
                if (rend == null) continue;
                if (col.transform == rend.transform || col.transform.IsChildOf(rend.transform))
                    return r;
            }

            if (platformColliders != null)
            {
                for (int c = 0; c < platformColliders.Length; c++)
                {
                    if (platformColliders[c] == col)
                        return Mathf.Min(c, Mathf.Max(0, platforms.Length - 1));
                }
            }

            return 0;
        }
    }
}
