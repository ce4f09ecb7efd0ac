/*
 * Runs a five-by-ten grid of stage-4 floor tiles, some of which are phantom tiles that drop the
 * local player through. Each enabled platform adds itself to a static registry, and static methods
 * loop over every registered platform. They recolor tiles and switch each tile's collider between
 * solid and trigger, based on StalkerTileRoundState and StalkerManager stage checks. Phantom tiles
 * get a trigger collider, a kinematic rigidbody and a StalkerTriggerRelay bound to the tile's row
 * and column. Contact arrives through NotifyPhantomCrossing, and TickPhantomCrossings polls player
 * position as a fallback. Both paths end in RevealPhantomIfNeeded, which acts at most once per
 * tile.
 */
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>Один прямой ряд на трассе: 10 плиток.</summary>
    [System.Serializable]
    public class StalkerStage4TileRow
    {
        /// <summary>
        /// Indexed by column. EnsureRowArray forces the array length to TilesPerRow, so serialized
        /// arrays of another length are replaced with empty ones.
        /// </summary>
        [Tooltip("10 мешей плиток в ряду (слева направо).")]
        public Renderer[] renderers = new Renderer[10];
        [Tooltip("10 коллайдеров — по одному на каждую плитку (Box/Mesh).")]
        public Collider[] colliders = new Collider[10];
    }

    /// <summary>
    /// Этап 4: 5 рядов по 10 плиток.
    /// </summary>
    public class StalkerStage4TilePlatform : MonoBehaviour
    {
        /// <summary>
        /// The global tile index is row * TilesPerRow + col, so it runs from 0 to TotalTileCount -
        /// 1 (0..49).
        /// </summary>
        public const int TilesPerRow = 10;
        public const int RowCount = 5;
        public const int TotalTileCount = RowCount * TilesPerRow;

        /// <summary>
        /// The serialized length may differ from RowCount. EnsureRowArray fixes it in Awake before
        /// anything indexes rows.
        /// </summary>
        [SerializeField]
        private StalkerStage4TileRow[] rows = new StalkerStage4TileRow[RowCount];

        /// <summary>
        /// Indexed by global tile index. An entry stays null when the tile has no renderer or no
        /// shared material.
        /// </summary>
        private Material[] _materials;
        /// <summary>
        /// One block reused for every tile of this platform when colors are applied.
        /// </summary>
        private MaterialPropertyBlock _colorBlock;

        /// <summary>
        /// Static and shared by all platforms. Instances join in OnEnable and leave in OnDisable,
        /// so the static loops only reach enabled platforms.
        /// </summary>
        private static readonly List<StalkerStage4TilePlatform> All = new List<StalkerStage4TilePlatform>();
        /// <summary>
        /// Next Time.time at which the polling fallback may run again.
        /// </summary>
        private static float _nextPhantomCrossCheck;
        /// <summary>
        /// Next Time.unscaledTime at which the throttled collider enforcement may run again.
        /// </summary>
        private static float _nextPhantomColliderEnforceAt;
        /// <summary>
        /// Trigger count from the previous pass, used to log only when the count changes.
        /// </summary>
        private static int _lastPhantomTriggerCount;

        /// <summary>
        /// Name of a direct child under a tile renderer. Transform.Find locates it again later, so
        /// the same object is reused rather than duplicated.
        /// </summary>
        private const string PhantomTriggerName = "__SgPhantomTrigger";

        public static int InstanceCount => All.Count;

        /// <summary>
        /// The order matters: rows must be normalized before BindMissingColliders indexes them, and
        /// per-tile materials must exist before OnEnable colors the tiles.
        /// </summary>
        private void Awake()
        {
            EnsureRowArray();
            BindMissingColliders();
            _colorBlock = new MaterialPropertyBlock();
            EnsureUniqueMaterials();
        }

        /// <summary>
        /// Keeps existing rows and pads or truncates to RowCount. For example, a serialized array
        /// of 3 rows keeps rows 0–2 and gets two new empty rows. An array of 7 keeps only the first
        /// 5.
        /// </summary>
        private void EnsureRowArray()
        {
            if (rows == null || rows.Length != RowCount)
            {
                var old = rows;
                rows = new StalkerStage4TileRow[RowCount];
                if (old != null)
                {
                    for (int i = 0; i < Mathf.Min(old.Length, RowCount); i++)
                        rows[i] = old[i];
                }
            }

            for (int r = 0; r < RowCount; r++)
            {
                if (rows[r] == null)
                    rows[r] = new StalkerStage4TileRow();
                if (rows[r].renderers == null || rows[r].renderers.Length != TilesPerRow)
                    rows[r].renderers = new Renderer[TilesPerRow];
                if (rows[r].colliders == null || rows[r].colliders.Length != TilesPerRow)
                    rows[r].colliders = new Collider[TilesPerRow];
            }
        }

        /// <summary>
        /// Fills only empty collider slots that have a renderer. It prefers a collider on the
        /// renderer, then one in its children (inactive ones included), and otherwise adds a
        /// BoxCollider. Slots already assigned are left alone.
        /// </summary>
        private void BindMissingColliders()
        {
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < TilesPerRow; c++)
                {
                    Renderer rend = rows[r].renderers[c];
                    if (rows[r].colliders[c] != null || rend == null)
                        continue;
                    var col = rend.GetComponent<Collider>() ?? rend.GetComponentInChildren<Collider>(true);
                    if (col == null)
                    {
                        BoxCollider box = rend.gameObject.AddComponent<BoxCollider>();
                        if (rend is MeshRenderer)
                        {
                            MeshFilter mf = rend.GetComponent<MeshFilter>();
                            if (mf != null && mf.sharedMesh != null)
                            {
                                // Mesh bounds and BoxCollider center/size are both in the
                                // renderer's local space, so they can be copied without scale
                                // conversion. Non-mesh renderers keep the default size
                                // AddComponent gives.
                                Bounds b = mf.sharedMesh.bounds;
                                box.center = b.center;
                                box.size = b.size;
                            }
                        }

                        col = box;
                    }

                    rows[r].colliders[c] = col;
                }
            }
        }

        /// <summary>Отдельный материал на плитку.</summary>
        private void EnsureUniqueMaterials()
        {
            // Gives each tile its own copy of its shared material, so tinting one tile cannot
            // change other tiles that shared the original.
            _materials = new Material[TotalTileCount];
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < TilesPerRow; c++)
                {
                    int idx = ToGlobalIndex(r, c);
                    Renderer rend = rows[r].renderers[c];
                    if (rend == null)
                        continue;
                    Material src = rend.sharedMaterial;
                    if (src == null)
                        continue;
                    _materials[idx] = new Material(src);
                    rend.material = _materials[idx];
                }
            }
        }

        /// <summary>
        /// Registers first, so the static calls that follow include this instance. Those calls
        /// recolor and re-apply collider modes on every registered platform, not just this one.
        /// </summary>
        private void OnEnable()
        {
            All.Add(this);
            RebuildIndices();
            RefreshColors();
            ApplyAllPhantomColliderModes();
        }

        private void OnDisable()
        {
            // After removal, the static recolor, enforcement and polling loops no longer touch
            // this platform.
            All.Remove(this);
        }

        /// <summary>0..49.</summary>
        public static int ToGlobalIndex(int row, int col) => row * TilesPerRow + col;

        /// <summary>
        /// Has no body. The index is pure arithmetic, so there is nothing to rebuild.
        /// </summary>
        public static void RebuildIndices()
        {
            // Индексы фиксированы: row * 10 + col.
        }

        public int GetGlobalIndex(int row, int col) => ToGlobalIndex(row, col);

        /// <summary>
        /// Colors every tile of every registered platform. Each tile also gets its collider mode
        /// refreshed through ApplyTileColor.
        /// </summary>
        public static void RefreshColors()
        {
            for (int si = 0; si < All.Count; si++)
                All[si]?.ApplyAllTileColors();
        }

        private void ApplyAllTileColors()
        {
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < TilesPerRow; c++)
                    ApplyTileColor(r, c);
            }
        }

        /// <summary>
        /// During a stage-4 phantom round, a revealed phantom turns red. An unrevealed phantom gets
        /// the danger tint only when the reveal flag is on, and every other tile is white. Outside
        /// that round every tile is white. The collider mode is applied afterwards, so every
        /// recolor also re-syncs the collider.
        /// </summary>
        private void ApplyTileColor(int row, int col)
        {
            Renderer rend = rows[row].renderers[col];
            if (rend == null)
                return;

            int idx = ToGlobalIndex(row, col);
            Color c;
            if (StalkerTileRoundState.PhantomMode &&
                StalkerTileRoundState.ActiveRoundStage == StalkerTileStage.Stage4)
            {
                bool exposedPhantom =
                    StalkerTileRoundState.IsPhantomRevealed(idx);
                if (exposedPhantom)
                    c = StalkerTileRoundState.Stage4PhantomRed;
                else if (StalkerTileRoundState.DevRevealDangerTiles &&
                         StalkerTileRoundState.IsPhantomIndex(idx))
                    c = StalkerTileRoundState.DevDangerTileTint;
                else
                    c = StalkerTileRoundState.Stage4TileWhite;
            }
            else
            {
                // Вне фантома — только белый на плитке
                c = StalkerTileRoundState.Stage4TileWhite;
            }

            // Falls back to the renderer's own material when the per-tile array is missing or the
            // index is beyond its length.
            int mi = idx;
            Material m = (_materials != null && mi < _materials.Length)
                ? _materials[mi]
                : rend.material;
            StalkerTileRoundState.ApplyColorToRenderer(rend, m, _colorBlock, c);
            ApplyColliderMode(row, col, idx);
        }

        /// <summary>
        /// The round state or the manager can each enable collider mode. This lets the manager's
        /// prep phase switch phantom colliders before the round state reports stage 4.
        /// </summary>
        private bool IsStage4ColliderModeLive()
        {
            if (StalkerTileRoundState.PhantomMode &&
                StalkerTileRoundState.ActiveRoundStage == StalkerTileStage.Stage4)
                return true;

            StalkerManager mgr = StalkerManager.Resolve();
            return mgr != null && (mgr.IsStage4Active() || mgr.IsStage4Prep());
        }

        /// <summary>
        /// A tile counts as a phantom only when collider mode is live, the index is playable for
        /// stage 4, and the index is in the phantom set.
        /// </summary>
        private bool IsPhantomTile(int globalIdx)
        {
            if (!IsStage4ColliderModeLive())
                return false;
            if (!StalkerTileRoundState.IsPlayableStage4TileIndex(globalIdx))
                return false;
            return StalkerTileRoundState.IsPhantomIndex(globalIdx);
        }

        /// <summary>
        /// Returns 1 when the tile ends up with a live trigger and 0 otherwise;
        /// ApplyAllPhantomColliderModes sums these values. A phantom first tries to turn its own
        /// collider into a trigger, then falls back to a dedicated child trigger. A non-phantom
        /// tile hides the child trigger and makes its main collider solid again.
        /// </summary>
        private int ApplyColliderMode(int row, int col, int globalIdx)
        {
            bool phantom = IsPhantomTile(globalIdx);
            Renderer r = rows[row].renderers[col];
            Collider main = rows[row].colliders[col];
            if (main == null && r != null)
            {
                // Binds colliders lazily when the slot is empty but a renderer exists, for example
                // when a renderer was assigned after Awake.
                BindMissingColliders();
                main = rows[row].colliders[col];
            }

            if (main == null && r == null)
                return 0;

            if (phantom)
            {
                if (main != null)
                {
                    MeshCollider mainMc = main as MeshCollider;
                    // Only non-mesh colliders and convex mesh colliders are converted in place. A
                    // non-convex mesh collider goes straight to the dedicated child trigger.
                    if (mainMc == null || mainMc.convex)
                    {
                        main.enabled = true;
                        if (SetColliderAsPhantomTrigger(main))
                        {
                            StalkerTriggerRelay rel = main.GetComponent<StalkerTriggerRelay>();
                            if (rel == null)
                                rel = main.gameObject.AddComponent<StalkerTriggerRelay>();
                            rel.Bind(this, row, col);
                            return 1;
                        }
                    }
                }

                // Also reached when the in-place conversion reports failure.
                Collider trigger = EnsureDedicatedPhantomTrigger(main, r, row, col);
                if (trigger != null && trigger.enabled && trigger.isTrigger)
                    return 1;
                return 0;
            }

            // Hides any trigger left from an earlier phantom assignment before the main collider
            // is restored as solid ground.
            DisableDedicatedPhantomTrigger(r);

            if (main != null)
            {
                main.enabled = true;
                main.isTrigger = false;
                StalkerTriggerRelay rel = main.GetComponent<StalkerTriggerRelay>();
                // Unbinds the relay so a stale binding from an earlier phantom assignment no
                // longer points at this tile.
                if (rel != null)
                    rel.ClearBind();
            }

            return 0;
        }

        /// <summary>
        /// Deactivates the child instead of destroying it, so EnsureDedicatedPhantomTrigger can
        /// find and reactivate it later.
        /// </summary>
        private void DisableDedicatedPhantomTrigger(Renderer r)
        {
            if (r == null)
                return;
            Transform t = r.transform.Find(PhantomTriggerName);
            if (t == null)
                return;
            StalkerTriggerRelay rel = t.GetComponent<StalkerTriggerRelay>();
            if (rel != null)
                rel.ClearBind();
            t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates or reuses the named child. It is parented without keeping world position, so its
        /// local origin matches the renderer and the mesh-local box fit lines up.
        /// </summary>
        private Collider EnsureDedicatedPhantomTrigger(Collider primary, Renderer r, int row, int col)
        {
            if (r == null)
                return null;

            Transform trig = r.transform.Find(PhantomTriggerName);
            GameObject go = trig != null ? trig.gameObject : new GameObject(PhantomTriggerName);
            if (trig == null)
                go.transform.SetParent(r.transform, false);
            go.SetActive(true);

            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box == null)
                box = go.AddComponent<BoxCollider>();
            FitBoxColliderToRenderer(box, r);
            box.isTrigger = true;
            box.enabled = true;

            // Made kinematic with gravity off, so the trigger object keeps its place under the
            // tile.
            EnsureKinematicRigidbody(go);

            // Невыпуклый MeshCollider отключаем, иначе основной коллайдер делаем триггером.
            if (primary != null && primary != box)
            {
                MeshCollider mc = primary as MeshCollider;
                if (mc != null && !mc.convex)
                    primary.enabled = false;
                else
                    primary.isTrigger = true;
            }

            StalkerTriggerRelay rel = go.GetComponent<StalkerTriggerRelay>();
            if (rel == null)
                rel = go.AddComponent<StalkerTriggerRelay>();
            rel.Bind(this, row, col);
            return box;
        }

        /// <summary>
        /// Resets to a default 1 x 0.25 x 1 box, then fits it to the mesh bounds with minimum
        /// extents. A flat plane with bounds height 0 still gets a 0.12-thick box, so there is a
        /// volume to enter.
        /// </summary>
        private static void FitBoxColliderToRenderer(BoxCollider box, Renderer r)
        {
            if (box == null || r == null)
                return;

            box.center = Vector3.zero;
            box.size = new Vector3(1f, 0.25f, 1f);

            if (r is MeshRenderer)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Bounds b = mf.sharedMesh.bounds;
                    box.center = b.center;
                    box.size = new Vector3(
                        Mathf.Max(0.2f, b.size.x),
                        Mathf.Max(0.12f, b.size.y),
                        Mathf.Max(0.2f, b.size.z));
                }
            }
        }

        /// <summary>Trigger — только convex MeshCollider или не-Mesh коллайдер.</summary>
        private static bool SetColliderAsPhantomTrigger(Collider col)
        {
            if (col == null)
                return false;

            MeshCollider mi = col as MeshCollider;
            if (mi != null && !mi.convex)
            {
                mi.convex = true;
                if (!mi.convex)
                {
                    Debug.LogWarning("[Stalker] phantom skip non-convex MeshCollider on " +
                                     col.name + " — замени на BoxCollider");
                    return false;
                }
            }

            col.isTrigger = true;
            EnsureKinematicRigidbody(col.gameObject);
            return col.isTrigger;
        }

        /// <summary>
        /// Reuses an existing Rigidbody and only sets its flags.
        /// </summary>
        private static void EnsureKinematicRigidbody(GameObject go)
        {
            if (go == null)
                return;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb == null)
                rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        /// <summary>
        /// Re-binds and re-applies every tile on every platform and returns the total number of
        /// live triggers. It logs only when forced or when the total changes. A pass going from 0
        /// to 6 triggers logs once; later passes with 6 stay silent.
        /// </summary>
        public static int ApplyAllPhantomColliderModes(bool forceLog = false)
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
            {
                StalkerStage4TilePlatform inst = All[i];
                if (inst == null)
                    continue;
                inst.BindMissingColliders();
                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < TilesPerRow; c++)
                    {
                        int gi = ToGlobalIndex(r, c);
                        n += inst.ApplyColliderMode(r, c, gi);
                    }
                }
            }

            if (forceLog || n != _lastPhantomTriggerCount)
            {
                _lastPhantomTriggerCount = n;
                string idx = StalkerTileRoundState.PhantomTileIndices.Count > 0
                    ? string.Join(",",
                        StalkerTileRoundState.PhantomTileIndices)
                    : "-";
                Debug.Log("[Stalker] stage4 phantom triggers=" + n +
                          " tiles=" + TotalTileCount +
                          " serverIdx=[" + idx + "] mode=" +
                          StalkerTileRoundState.PhantomMode);
            }

            return n;
        }

        /// <summary>
        /// Runs at most every 0.25 seconds of unscaled time, so it is still throttled when
        /// timeScale is zero, and only while the manager reports stage 4 active or in prep.
        /// </summary>
        public static void EnforceStage4PhantomCollidersIfNeeded()
        {
            if (Time.unscaledTime < _nextPhantomColliderEnforceAt)
                return;
            _nextPhantomColliderEnforceAt = Time.unscaledTime + 0.25f;

            StalkerManager mgr = StalkerManager.Resolve();
            if (mgr == null || (!mgr.IsStage4Active() && !mgr.IsStage4Prep()))
                return;

            ApplyAllPhantomColliderModes();
        }

        /// <summary>Фантомная плитка — игрок вступил.</summary>
        public void NotifyPhantomCrossing(Collider other, int row, int col)
        {
            StalkerManager mgr = StalkerManager.Resolve();
            if (mgr == null || !mgr.IsStage4Active())
                return;

            PlayerStats ps;
            if (!TryGetLocalPlayerFromCollider(other, out ps))
                return;

            RevealPhantomIfNeeded(row, col);
        }

        /// <summary>
        /// IsPhantomTile is checked again, and the tile is marked revealed before anything is
        /// reported, so repeated contacts or polling hits on the same tile return early. After that
        /// the tile is reported to the manager, the fall effect plays and the local hazard hit is
        /// recorded.
        /// </summary>
        private void RevealPhantomIfNeeded(int row, int col)
        {
            int idx = ToGlobalIndex(row, col);
            if (!IsPhantomTile(idx))
                return;

            if (StalkerTileRoundState.IsPhantomRevealed(idx))
                return;

            StalkerTileRoundState.ApplyPhantomTriggered(idx);
            StalkerManager mgr = StalkerManager.Resolve();
            if (mgr != null)
                mgr.ReportPhantomTileStepped(idx);

            PlayerStatusManager.EnsureExists()?.PlaySgPhantomFall();

            if (mgr != null)
                mgr.OnLocalHazardHit(
                    "phantom",
                    "SG_PHANTOM:tile=" + idx);
            Debug.Log("[Stalker] phantom fall idx=" + idx +
                      " row=" + row + " col=" + col);
        }

        /// <summary>
        /// Запасной путь: проверяем близость игрока к фантомным плиткам каждые ~0.08с.
        /// </summary>
        public static void TickPhantomCrossings()
        {
            if (Time.time < _nextPhantomCrossCheck)
                return;
            _nextPhantomCrossCheck = Time.time + 0.08f;

            if (StalkerTileRoundState.ActiveRoundStage != StalkerTileStage.Stage4)
                return;
            StalkerManager mgr = StalkerManager.Resolve();
            if (mgr == null || !mgr.IsStage4Active())
                return;

            GameObject playerRoot;
            CharacterController cc;
            Vector3 feet;
            float height;
            Vector3 head;

            PlayerStats localStats;
            if (!StalkerTileRoundState.TryGetLocalPlayerGo(out playerRoot, out localStats))
                return;

            cc = playerRoot.GetComponent<CharacterController>()
                 ?? playerRoot.GetComponentInChildren<CharacterController>(true);
            feet = StalkerTileRoundState.GetPlayerFeet(playerRoot);
            // Uses a height of 1.8 when no CharacterController is found.
            height = cc != null ? cc.height : 1.8f;
            head = feet + Vector3.up * height;

            for (int i = 0; i < All.Count; i++)
            {
                StalkerStage4TilePlatform inst = All[i];
                if (inst == null || !inst.isActiveAndEnabled)
                    continue;

                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < TilesPerRow; c++)
                    {
                        int idx = ToGlobalIndex(r, c);
                        if (!inst.IsPhantomTile(idx))
                            continue;

                        Collider col = inst.rows[r].colliders[c];
                        if (col == null || !col.enabled)
                            continue;

                        Bounds b = col.bounds;
                        // Capsule стоит на поверхности — bounds.max.y часто ниже feet
                        if (!CapsuleIntersectsBoundsXZ(feet, head, b))
                            continue;

                        // Skips the tile when the feet are more than 0.2 above its top, for
                        // example while jumping over it. This is stricter than the 0.35 allowance
                        // in CapsuleIntersectsBoundsXZ.
                        if (feet.y > b.max.y + 0.2f)
                            continue;

                        inst.RevealPhantomIfNeeded(r, c);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the feet-to-head segment without any radius: XZ overlap with the bounds plus a
        /// vertical tolerance. With b.max.y = 1.0 and feet.y = 1.1, 1.1 &lt;= 1.35 passes. The
        /// caller's check, 1.1 &gt; 1.2, is false, so that tile is revealed.
        /// </summary>
        private static bool CapsuleIntersectsBoundsXZ(Vector3 feet, Vector3 head, Bounds b)
        {
            float px = Mathf.Min(feet.x, head.x);
            float pmaxX = Mathf.Max(feet.x, head.x);
            float pz = Mathf.Min(feet.z, head.z);
            float pmaxZ = Mathf.Max(feet.z, head.z);
            return pmaxX >= b.min.x && px <= b.max.x &&
                   pmaxZ >= b.min.z && pz <= b.max.z &&
                   head.y >= b.min.y - 0.3f &&
                   feet.y <= b.max.y + 0.35f;
        }

        /// <summary>
        /// Returns true only for a living player whose PhotonView is owned by this client. stats is
        /// null when no PlayerStats is found in the parents.
        /// </summary>
        private static bool TryGetLocalPlayerFromCollider(Collider other, out PlayerStats stats)
        {
            stats = null;
            if (other == null)
                return false;

            stats = other.GetComponentInParent<PlayerStats>();
            if (stats == null)
                return false;
            if (!stats.isAlive || stats.PlayerHealth <= 0)
                return false;

            if (stats.PlayerPhotonView == null || !stats.PlayerPhotonView.isMine)
                return false;

            return true;
        }
    }
}
