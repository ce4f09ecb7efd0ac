/*
 * Drives the map's paired door leaves plus the stage 3 and stage 4 areas and spawn points. Awake
 * registers the instance, fills empty per-leaf distances from openOffset, caches every pair's
 * closed and open local poses and looks for a stage 4 area root by name. Start then applies
 * StalkerManager's door stage, or closes all doors when there is no manager or it holds them shut.
 * ApplyDoorStage turns a stage into an open-pair count, opens the first that many pairs in array
 * order through Animator bools, and runs a coroutine that slides Animator-less leaves between
 * cached poses. _poses stays index-aligned with doorPairs and is rebuilt whenever the two counts
 * differ.
 */
using System;
using System.Collections;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.Serialization;

namespace TallaFen.TS.Gameplay {
    /// <summary>
    /// Пары дверей (левая + правая створка): Animator (Bool открыто/Idle) или сдвиг Transform.
    /// Закрытое/открытое положение кэшируется в Awake; без маркеров открытое = закрытое + distance по оси створки.
    /// До сервера — закрыто; число открытых пар растёт со stage.
    /// </summary>
    public class StalkerMapController : MonoBehaviour {
        /// <summary>
        /// Array order matters: pair i opens when i is below the open count, so the earliest
        /// entries open first. Null entries are kept and skipped, which leaves later indices and
        /// their cached poses in place.
        /// </summary>
        [SerializeField] private DoorPair[] doorPairs;

        [Tooltip("Fallback open-bool для пары (обычно Open_R).")]
        [SerializeField] private string defaultDoorOpenBoolParam = "Open_R";

        [Tooltip("Fallback idle-bool для пары (обычно Idle).")]
        [SerializeField] private string defaultDoorIdleBoolParam = "Idle";

        /// <summary>
        /// Baseline added to the door stage in GetOpenPairCount; a negative value counts as 0.
        /// SyncDoorsFromServerState ignores it when it closes everything, so it takes effect once
        /// ApplyDoorStage runs.
        /// </summary>
        [Tooltip("Сколько пар открыто на разминке (doorStage=0). 0 = все закрыты до сервера.")]
        [SerializeField] private int defaultOpenPairs;

        /// <summary>
        /// Length in seconds of the Transform slide in AnimateDoorsRoutine. Values below 0.05,
        /// including 0 or negative, are raised to 0.05, so the fraction t / dur never divides by
        /// zero.
        /// </summary>
        [SerializeField] private float doorAnimSec = 1.1f;

        /// <summary>
        /// Indexed by slot modulo length, so slot 5 with three points uses index 2. A null entry
        /// makes that slot's lookup or teleport do nothing rather than fall back to another point.
        /// </summary>
        [SerializeField] private Transform[] stage3SpawnPoints;
        [SerializeField] private Transform[] stage4SpawnPoints;
        /// <summary>
        /// Whole-area groups toggled by ApplyStageArea. When stage4AreaRoot is left empty,
        /// TryResolveStageAreaRoots may find a child to serve as Stage4AreaRoot, but ApplyStageArea
        /// does not switch that found object on or off.
        /// </summary>
        [SerializeField] private GameObject stage3AreaRoot;
        [SerializeField] private GameObject stage4AreaRoot;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component;
        /// Resolve can also fill it before Awake has run.
        /// </summary>
        public static StalkerMapController Instance { get; private set; }

        /// <summary>
        /// -1 until a stage is first recorded, so a first call with stage 0 or above skips the
        /// same-stage shortcut. It holds the stage after the keep-closed override, so it can be 0
        /// even when a higher stage was requested.
        /// </summary>
        public int LastAppliedDoorStage { get; private set; } = -1;

        /// <summary>
        /// Non-null while a slide coroutine is tracked. AnimateDoorsRoutine clears it when it
        /// finishes, and ApplyDoorStage stops the tracked one before starting another, so two
        /// routines do not lerp the same leaves.
        /// </summary>
        private Coroutine _doorAnimRoutine;
        /// <summary>
        /// One PairPoses per doorPairs entry, null entries included, so _poses[i] belongs to
        /// doorPairs[i]. Callers that index it compare counts and recache first, and
        /// AnimateDoorsRoutine falls back to an empty pose for a missing index.
        /// </summary>
        private readonly System.Collections.Generic.List<PairPoses> _poses = new System.Collections.Generic.List<PairPoses>();
        /// <summary>
        /// Stage 4 root found by name search when stage4AreaRoot is unassigned; the serialized
        /// field still wins in ResolveStage4AreaRootTransform if both exist.
        /// </summary>
        private Transform _resolvedStage4AreaRoot;

        /// <summary>Instance или FindAnyObjectByType при старте (включая неактивные группы дверей).</summary>
        public static StalkerMapController Resolve() {
            if (Instance != null)
                return Instance;
            // The search includes inactive objects, so a controller on a disabled door group can
            // be returned before its Awake runs. Its _poses list is then empty, and the count
            // checks in ApplyDoorStage and ForceAllDoorsClosed rebuild it on first use.
            Instance = FindAnyObjectByType<StalkerMapController>(FindObjectsInactive.Include);
            return Instance;
        }

        /// <summary>
        /// Order matters: distances are filled from openOffset before poses are cached, because
        /// BuildLeafPose reads leftOpenDistance and rightOpenDistance when a leaf has no open
        /// marker.
        /// </summary>
        private void Awake() {
            // A second controller removes only this component, not its GameObject, and returns
            // before caching anything, so the first instance stays in Instance.
            if (Instance != null && Instance != this) {
                Destroy(this);
                return;
            }
            Instance = this;
            MigrateLegacyOpenDistance();
            CacheAllDoorPoses();
            TryResolveStageAreaRoots();
        }

        private void Start() {
            SyncDoorsFromServerState();
        }

        /// <summary>
        /// Runs once from Start. With a manager that allows open doors, its DoorStage is applied
        /// with force so the full path runs even if the stage matches. Otherwise every pair is
        /// snapped and reset closed and 0 is recorded, so a later ApplyDoorStage(0) without force
        /// takes the shortcut.
        /// </summary>
        private void SyncDoorsFromServerState() {
            var smSync = StalkerManager.Resolve();
            if (smSync != null && !smSync.ShouldKeepDoorsClosed()) {
                ApplyDoorStage(smSync.DoorStage, force: true);
                return;
            }

            ForceAllDoorsClosed();
            LastAppliedDoorStage = 0;
        }

        /// <summary>
        /// Ignores the stage and defaultOpenPairs. Each non-null pair is first moved to its cached
        /// closed pose, then its Animator is rebound and set closed. Leaves sharing a pair Animator
        /// get one reset; otherwise each leaf Animator is reset on its own, and leaves without one
        /// only receive the snap.
        /// </summary>
        [ContextMenu("Stalker/Force All Doors Closed")]
        public void ForceAllDoorsClosed() {
            if (doorPairs == null)
                return;
            if (_poses.Count != doorPairs.Length)
                CacheAllDoorPoses();

            for (int i = 0; i < doorPairs.Length; i++) {
                DoorPair p = doorPairs[i];
                if (p == null)
                    continue;
                // The snap runs before the Animator reset, so CaptureBaseline is called on the
                // locks while the leaves sit at the closed pose; SetPairAnimatorOpen snaps once
                // more after its own Update.
                SnapPairDoorLeaves(i, p, closed: true);
                Animator pairAnim = ResolvePairAnimator(p);
                if (pairAnim != null) {
                    SetPairAnimatorOpen(p, pairAnim, open: false, pairIndex: i, forceReset: true);
                } else {
                    SetDoorAnimatorOpen(ResolveLeafAnimator(p, left: true), ResolveLeftOpenParam(p, defaultDoorOpenBoolParam), false, p.leftDoor, forceReset: true);
                    SetDoorAnimatorOpen(ResolveLeafAnimator(p, left: false), ResolveRightOpenParam(p, defaultDoorOpenBoolParam), false, p.rightDoor, forceReset: true);
                }
            }
        }

        private void OnDestroy() {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Copies the pair-wide openOffset into a leaf distance that is zero or negative, and only
        /// when openOffset is positive. Example: leftOpenDistance 0, rightOpenDistance 2 and
        /// openOffset 3 give 3 and 2. Distances that are already positive are not overwritten.
        /// </summary>
        private void MigrateLegacyOpenDistance() {
            if (doorPairs == null)
                return;
            foreach (DoorPair p in doorPairs) {
                if (p == null)
                    continue;
                if (p.leftOpenDistance <= 0f && p.openOffset > 0f)
                    p.leftOpenDistance = p.openOffset;
                if (p.rightOpenDistance <= 0f && p.openOffset > 0f)
                    p.rightOpenDistance = p.openOffset;
            }
        }

        /// <summary>
        /// Whenever a marker is missing, poses are measured from where the leaves stand now.
        /// Recaching while doors are open or mid-slide therefore makes that spot the new closed
        /// pose and shifts the derived open pose with it.
        /// </summary>
        [ContextMenu("Stalker/Recache door closed+open poses")]
        public void CacheAllDoorPoses() {
            _poses.Clear();
            if (doorPairs == null)
                return;
            for (int i = 0; i < doorPairs.Length; i++) {
                DoorPair p = doorPairs[i];
                // A null pair still gets an entry so indices stay aligned. With no door Transform,
                // BuildLeafPose returns a default pose, and the 3-unit distances and axes passed
                // here are not used.
                PairPoses pp = new PairPoses {
                    left = BuildLeafPose(p != null ? p.leftDoor : null, p != null ? p.leftClosedMarker : null, p != null ? p.leftOpenMarker : null, p != null ? p.leftOpenDistance : 3f, p != null ? p.leftOpenAxis : DoorSlideAxis.ParentLeft),
                    right = BuildLeafPose(p != null ? p.rightDoor : null, p != null ? p.rightClosedMarker : null, p != null ? p.rightOpenMarker : null, p != null ? p.rightOpenDistance : 3f, p != null ? p.rightOpenAxis : DoorSlideAxis.ParentRight)
                };
                _poses.Add(pp);
            }

            Debug.Log($"[Stalker] door poses cached: pairs={doorPairs.Length} warmupOpen={defaultOpenPairs}");
        }

        /// <summary>
        /// All values are in the door parent's local space, matching how SnapPairDoorLeaves and
        /// AnimateDoorsRoutine write localPosition and localRotation. Markers are used only when
        /// the door has a parent. Without a parent, the closed pose is the door's current local
        /// pose and the open pose comes from the axis offset.
        /// </summary>
        private LeafPose BuildLeafPose(Transform door, Transform closedMarker, Transform openMarker, float distance, DoorSlideAxis axis) {
            LeafPose lp = default;
            if (door == null)
                return lp;

            // InverseTransformPoint turns the marker's world position into parent space, so a
            // marker can sit anywhere in the hierarchy. The rotation Inverse(parent.rotation) *
            // marker.rotation is the local rotation that reproduces the marker's world rotation
            // under this parent.
            lp.closedLocal = closedMarker != null && door.parent != null
                ? door.parent.InverseTransformPoint(closedMarker.position)
                : door.localPosition;
            lp.closedLocalRot = closedMarker != null && door.parent != null
                ? Quaternion.Inverse(door.parent.rotation) * closedMarker.rotation
                : door.localRotation;

            // An open marker replaces the axis and distance entirely, including the open rotation.
            if (openMarker != null && door.parent != null) {
                lp.openLocal = door.parent.InverseTransformPoint(openMarker.position);
                lp.openLocalRot = Quaternion.Inverse(door.parent.rotation) * openMarker.rotation;
            } else {
                // Without an open marker, the open point is the closed point moved by distance
                // along the axis. Example: distance 3 with ParentLeft is closedLocal + 3 *
                // (-parent.right), taken into the parent's local space.
                Vector3 axisDir = GetAxisVector(axis, door);
                // InverseTransformDirection removes only the parent's rotation. The distance is
                // therefore in parent local units: a parent with uniform scale 2 moves the leaf 6
                // world units for distance 3. The leaf keeps its closed rotation when open.
                if (door.parent != null)
                    axisDir = door.parent.InverseTransformDirection(axisDir);
                lp.openLocal = lp.closedLocal + axisDir * distance;
                lp.openLocalRot = lp.closedLocalRot;
            }

            return lp;
        }

        /// <summary>
        /// Parent axes follow the parent's world axes and fall back to world axes for a root door.
        /// DoorLocal axes follow the door's own facing and exist only for X and Z. A value outside
        /// the enum slides toward world left.
        /// </summary>
        private static Vector3 GetAxisVector(DoorSlideAxis axis, Transform door) {
            Transform parent = door.parent;
            switch (axis) {
                case DoorSlideAxis.ParentRight:
                    return parent != null ? parent.right : Vector3.right;
                case DoorSlideAxis.ParentLeft:
                    return parent != null ? -parent.right : Vector3.left;
                case DoorSlideAxis.ParentForward:
                    return parent != null ? parent.forward : Vector3.forward;
                case DoorSlideAxis.ParentBack:
                    return parent != null ? -parent.forward : Vector3.back;
                case DoorSlideAxis.ParentUp:
                    return parent != null ? parent.up : Vector3.up;
                case DoorSlideAxis.ParentDown:
                    return parent != null ? -parent.up : Vector3.down;
                case DoorSlideAxis.DoorLocalX:
                    return door.right;
                case DoorSlideAxis.DoorLocalNegX:
                    return -door.right;
                case DoorSlideAxis.DoorLocalZ:
                    return door.forward;
                case DoorSlideAxis.DoorLocalNegZ:
                    return -door.forward;
                default:
                    return Vector3.left;
            }
        }

        /// <summary>Открытых пар: baseline (min(pairs, default)) + нарастающий stage.</summary>
        private static int GetOpenPairCount(int doorStage, int pairCount, int baselineOpen) {
            // Example: with 5 pairs and baseline 1, stage 0 or below opens 1 pair, stage 2 opens 3
            // and stage 7 opens 5, because the sum is capped at the pair count. A negative stage
            // behaves like 0, and a negative baseline counts as 0.
            int baseline = Mathf.Max(0, baselineOpen);
            if (doorStage <= 0)
                return Mathf.Min(pairCount, baseline);
            return Mathf.Min(pairCount, baseline + doorStage);
        }

        /// <summary>
        /// Has two paths. When force is false, the stage equals the last one recorded and no slide
        /// is tracked, the Animator bools are only reapplied, with no log, recache or new slide.
        /// Otherwise the stage is recorded, poses are checked, any tracked slide is stopped,
        /// animators are set, and a fresh slide starts if any leaf moves by Transform.
        /// </summary>
        public void ApplyDoorStage(int doorStage, bool force = false) {
            var sm = StalkerManager.Resolve();
            // A manager that holds doors shut overrides the request before anything else. The open
            // count then falls to the defaultOpenPairs baseline, and 0 is the stage that gets
            // recorded.
            if (sm != null && sm.ShouldKeepDoorsClosed())
                doorStage = 0;

            int openCount = doorPairs != null && doorPairs.Length > 0
                ? GetOpenPairCount(doorStage, doorPairs.Length, defaultOpenPairs)
                : 0;

            if (!force && doorStage == LastAppliedDoorStage && _doorAnimRoutine == null) {
                ApplyDoorStageAnimators(openCount);
                return;
            }

            LastAppliedDoorStage = doorStage;

            if (doorPairs == null || doorPairs.Length == 0) {
                Debug.LogWarning("[Stalker] doorPairs пуст — назначь в StalkerMapController на карте");
                return;
            }

            if (_poses.Count != doorPairs.Length)
                CacheAllDoorPoses();

            Debug.Log($"[Stalker] doors stage={doorStage} → open {openCount}/{doorPairs.Length} pairs");

            // StopCoroutine leaves the leaves wherever the interrupted slide put them. The new
            // routine reads those current positions as its start, so a reversal mid-slide
            // continues from there.
            if (_doorAnimRoutine != null)
                StopCoroutine(_doorAnimRoutine);

            ApplyDoorStageAnimators(openCount);

            // Only Animator-less leaves need the coroutine; pairs driven entirely by Animators are
            // finished by ApplyDoorStageAnimators above.
            if (HasTransformDoorLeaves()) {
                _doorAnimRoutine = StartCoroutine(AnimateDoorsRoutine(openCount));
            }
        }

        /// <summary>
        /// Returns true as soon as one non-null leaf has neither a pair Animator nor its own
        /// Animator (assigned, on the leaf or in its children). A pair Animator makes both leaves
        /// count as animated.
        /// </summary>
        private bool HasTransformDoorLeaves() {
            if (doorPairs == null)
                return false;
            foreach (DoorPair p in doorPairs) {
                if (p == null)
                    continue;
                if (ResolvePairAnimator(p) != null)
                    continue;
                if (p.leftDoor != null && ResolveLeafAnimator(p, left: true) == null)
                    return true;
                if (p.rightDoor != null && ResolveLeafAnimator(p, left: false) == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fallback order for the shared bool: pairOpenBoolParam, openBoolParam,
        /// rightOpenBoolParam, the serialized default, then "Open_R". Blank or whitespace-only
        /// values are skipped, and the chosen one is trimmed. Example: pairOpenBoolParam " ",
        /// openBoolParam "" and rightOpenBoolParam "Open_R" resolve to "Open_R".
        /// </summary>
        private static string ResolvePairOpenParam(DoorPair pair, string fallback) {
            if (pair != null && !string.IsNullOrWhiteSpace(pair.pairOpenBoolParam))
                return pair.pairOpenBoolParam.Trim();
            if (pair != null && !string.IsNullOrWhiteSpace(pair.openBoolParam))
                return pair.openBoolParam.Trim();
            if (pair != null && !string.IsNullOrWhiteSpace(pair.rightOpenBoolParam))
                return pair.rightOpenBoolParam.Trim();
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback.Trim();
            return "Open_R";
        }

        /// <summary>
        /// The idle bool has no per-leaf fallback. SetPairAnimatorOpen sets it only when the
        /// Animator has a Bool of that name, so a controller without Idle gets no warning.
        /// </summary>
        private static string ResolvePairIdleParam(DoorPair pair, string fallback) {
            if (pair != null && !string.IsNullOrWhiteSpace(pair.pairIdleBoolParam))
                return pair.pairIdleBoolParam.Trim();
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback.Trim();
            return "Idle";
        }

        /// <summary>
        /// Per-leaf lookups skip pairOpenBoolParam: the leaf's own name comes first, then
        /// openBoolParam, the serialized default and "Open_R". leftOpenBoolParam starts empty while
        /// rightOpenBoolParam starts as "Open_R", so an untouched left leaf falls through to
        /// openBoolParam or the default.
        /// </summary>
        private static string ResolveLeftOpenParam(DoorPair pair, string fallback) {
            if (pair != null && !string.IsNullOrWhiteSpace(pair.leftOpenBoolParam))
                return pair.leftOpenBoolParam.Trim();
            if (pair != null && !string.IsNullOrWhiteSpace(pair.openBoolParam))
                return pair.openBoolParam.Trim();
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback.Trim();
            return "Open_R";
        }

        private static string ResolveRightOpenParam(DoorPair pair, string fallback) {
            if (pair != null && !string.IsNullOrWhiteSpace(pair.rightOpenBoolParam))
                return pair.rightOpenBoolParam.Trim();
            if (pair != null && !string.IsNullOrWhiteSpace(pair.openBoolParam))
                return pair.openBoolParam.Trim();
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback.Trim();
            return "Open_R";
        }

        /// <summary>
        /// Lookup order: the Inspector assignment, an Animator on the leaf itself, then the first
        /// Animator among its children, inactive ones included. Returns null when the leaf is
        /// missing and nothing was assigned.
        /// </summary>
        private static Animator ResolveDoorAnimator(Transform doorLeaf, Animator assigned) {
            if (assigned != null)
                return assigned;
            if (doorLeaf == null)
                return null;
            Animator onLeaf = doorLeaf.GetComponent<Animator>();
            if (onLeaf != null)
                return onLeaf;
            return doorLeaf.GetComponentInChildren<Animator>(true);
        }

        /// <summary>
        /// A pair counts as one animated unit when pairAnimator is set, or when both leaves resolve
        /// to the very same Animator, such as both leaf fields assigned one frame Animator. Two
        /// different Animators, or an Animator on only one leaf, return null, and each leaf is then
        /// handled separately.
        /// </summary>
        private static Animator ResolvePairAnimator(DoorPair pair) {
            if (pair == null)
                return null;
            if (pair.pairAnimator != null)
                return pair.pairAnimator;
            Animator left = ResolveDoorAnimator(pair.leftDoor, pair.leftAnimator);
            Animator right = ResolveDoorAnimator(pair.rightDoor, pair.rightAnimator);
            if (left != null && right != null && left == right)
                return left;
            return null;
        }

        /// <summary>
        /// The pair Animator, when present, takes precedence over the leaf's own. Callers read a
        /// null result as meaning the leaf slides by Transform.
        /// </summary>
        private static Animator ResolveLeafAnimator(DoorPair pair, bool left) {
            if (ResolvePairAnimator(pair) != null)
                return ResolvePairAnimator(pair);
            return left
                ? ResolveDoorAnimator(pair.leftDoor, pair.leftAnimator)
                : ResolveDoorAnimator(pair.rightDoor, pair.rightAnimator);
        }

        /// <summary>
        /// Sets every non-null pair open or closed by comparing its index with openCount. Example:
        /// openCount 3 with 5 pairs opens indices 0 to 2 and closes 3 and 4. Pair Animators get the
        /// shared open and idle bools; otherwise each leaf Animator gets its own open bool.
        /// </summary>
        private void ApplyDoorStageAnimators(int openCount) {
            for (int i = 0; i < doorPairs.Length; i++) {
                bool open = i < openCount;
                DoorPair pair = doorPairs[i];
                if (pair == null)
                    continue;
                string openParamL = ResolveLeftOpenParam(pair, defaultDoorOpenBoolParam);
                string openParamR = ResolveRightOpenParam(pair, defaultDoorOpenBoolParam);
                Animator pairAnim = ResolvePairAnimator(pair);
                if (pairAnim != null) {
                    SetPairAnimatorOpen(pair, pairAnim, open, i, forceReset: false);
                    // Passing the non-null Animator makes SetSolidBlocker return early, so
                    // blockers of animated pairs are not toggled. In the branch below, blockers
                    // switch only for leaves whose Animator resolved to null.
                    SetSolidBlocker(pair.leftSolidBlocker, open, pair.leftDoor, pairAnim);
                    SetSolidBlocker(pair.rightSolidBlocker, open, pair.rightDoor, pairAnim);
                } else {
                    Animator leftAnim = ResolveDoorAnimator(pair.leftDoor, pair.leftAnimator);
                    Animator rightAnim = ResolveDoorAnimator(pair.rightDoor, pair.rightAnimator);
                    SetDoorAnimatorOpen(leftAnim, openParamL, open, pair.leftDoor, forceReset: false);
                    SetDoorAnimatorOpen(rightAnim, openParamR, open, pair.rightDoor, forceReset: false);
                    SetSolidBlocker(pair.leftSolidBlocker, open, pair.leftDoor, leftAnim);
                    SetSolidBlocker(pair.rightSolidBlocker, open, pair.rightDoor, rightAnim);
                }
            }
        }

        /// <summary>
        /// Writes the cached closed or open local pose directly, with no easing. Every
        /// StalkerDoorAnimLock under each leaf, inactive ones included, then calls CaptureBaseline
        /// at the new pose. A negative or out-of-range index does nothing.
        /// </summary>
        private void SnapPairDoorLeaves(int pairIndex, DoorPair pair, bool closed) {
            if (pair == null || pairIndex < 0)
                return;
            // The ?? 0 makes a null doorPairs compare against 0, so an empty _poses list is left
            // as it is.
            if (_poses.Count != (doorPairs?.Length ?? 0))
                CacheAllDoorPoses();
            if (pairIndex >= _poses.Count)
                return;
            PairPoses pp = _poses[pairIndex];
            if (pair.leftDoor != null) {
                pair.leftDoor.localPosition = closed ? pp.left.closedLocal : pp.left.openLocal;
                pair.leftDoor.localRotation = closed ? pp.left.closedLocalRot : pp.left.openLocalRot;
            }
            if (pair.rightDoor != null) {
                pair.rightDoor.localPosition = closed ? pp.right.closedLocal : pp.right.openLocal;
                pair.rightDoor.localRotation = closed ? pp.right.closedLocalRot : pp.right.openLocalRot;
            }
            foreach (StalkerDoorAnimLock lock0 in pair.leftDoor != null
                         ? pair.leftDoor.GetComponentsInChildren<StalkerDoorAnimLock>(true)
                         : System.Array.Empty<StalkerDoorAnimLock>()) {
                lock0?.CaptureBaseline();
            }
            foreach (StalkerDoorAnimLock lock0 in pair.rightDoor != null
                         ? pair.rightDoor.GetComponentsInChildren<StalkerDoorAnimLock>(true)
                         : System.Array.Empty<StalkerDoorAnimLock>()) {
                lock0?.CaptureBaseline();
            }
        }

        /// <summary>
        /// Switches the Animator's GameObject and component on before setting bools, so the Update
        /// calls below can pose it. With forceReset, Rebind plus Update(0) first returns it to its
        /// default state. The Play calls jump to states named Idle, Closed or Open on layer 0 when
        /// they exist, and the final Update(0) applies the result in this same call.
        /// </summary>
        private void SetPairAnimatorOpen(DoorPair pair, Animator anim, bool open, int pairIndex, bool forceReset = false) {
            if (anim == null)
                return;
            string openParam = ResolvePairOpenParam(pair, defaultDoorOpenBoolParam);
            string idleParam = ResolvePairIdleParam(pair, defaultDoorIdleBoolParam);
            if (!anim.gameObject.activeInHierarchy)
                anim.gameObject.SetActive(true);
            if (!anim.enabled)
                anim.enabled = true;
            if (forceReset) {
                anim.Rebind();
                anim.Update(0f);
            }

            SetAnimatorBool(anim, openParam, open);
            if (AnimatorHasBool(anim, idleParam))
                SetAnimatorBool(anim, idleParam, !open);

            // Closing tries Idle and then Closed, so a controller using either name reaches a
            // closed state; HasState skips a missing one.
            if (!open) {
                TryPlayDoorState(anim, "Idle");
                TryPlayDoorState(anim, "Closed");
            } else {
                TryPlayDoorState(anim, "Open");
            }

            anim.Update(0f);
            // Closed leaves are also set to the cached closed pose, so they end this call there
            // whatever the clip wrote during Update(0), and the lock baselines are recaptured at
            // that pose.
            if (!open)
                SnapPairDoorLeaves(pairIndex, pair, closed: true);

            Debug.Log($"[SG_DOOR] pair={pairIndex} anim={anim.gameObject.name} open={open} {openParam}={open} {idleParam}={!open}");
        }

        private static void ResetAllAnimatorBools(Animator anim, bool value) {
            if (anim == null)
                return;
            foreach (AnimatorControllerParameter param in anim.parameters) {
                if (param.type == AnimatorControllerParameterType.Bool)
                    anim.SetBool(param.nameHash, value);
            }
        }

        /// <summary>
        /// Normalized time 0 restarts the state from its beginning. The HasState check on layer 0
        /// makes names the controller lacks a silent no-op.
        /// </summary>
        private static void TryPlayDoorState(Animator anim, string stateName) {
            if (anim == null || string.IsNullOrEmpty(stateName))
                return;
            int hash = Animator.StringToHash(stateName);
            if (anim.HasState(0, hash))
                anim.Play(hash, 0, 0f);
        }

        /// <summary>
        /// Checks the name hash and the Bool type together, so a Trigger or Float with the same
        /// name gives false.
        /// </summary>
        private static bool AnimatorHasBool(Animator anim, string boolParam) {
            if (anim == null || string.IsNullOrWhiteSpace(boolParam))
                return false;
            int hash = Animator.StringToHash(boolParam.Trim());
            foreach (AnimatorControllerParameter p in anim.parameters) {
                if (p.nameHash == hash && p.type == AnimatorControllerParameterType.Bool)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only a Bool with the trimmed name is set. A missing name, or a parameter of another
        /// type, ends in a warning instead of a SetBool.
        /// </summary>
        private static void SetAnimatorBool(Animator anim, string boolParam, bool open) {
            if (anim == null || string.IsNullOrWhiteSpace(boolParam))
                return;
            boolParam = boolParam.Trim();
            int hash = Animator.StringToHash(boolParam);
            for (int pi = 0; pi < anim.parameters.Length; pi++) {
                AnimatorControllerParameter param = anim.parameters[pi];
                if (param.nameHash == hash && param.type == AnimatorControllerParameterType.Bool) {
                    anim.SetBool(hash, open);
                    return;
                }
            }

            Debug.LogWarning($"[SG_DOOR] Animator '{anim.name}': нет Bool '{boolParam}'");
        }

        /// <summary>
        /// Per-leaf counterpart of SetPairAnimatorOpen: same activation and optional reset, one
        /// open bool, and on close Idle then Closed are played. There is no Open state jump and no
        /// snap, so opening relies on the controller's own transitions. A missing Animator warns
        /// only when an existing leaf is being opened.
        /// </summary>
        private static void SetDoorAnimatorOpen(Animator anim, string boolParam, bool open, Transform doorLeaf, bool forceReset = false) {
            if (anim == null) {
                if (doorLeaf != null && open)
                    Debug.LogWarning($"[SG_DOOR] дверь '{doorLeaf.name}': нет Animator");
                return;
            }

            if (!anim.gameObject.activeInHierarchy)
                anim.gameObject.SetActive(true);
            if (!anim.enabled)
                anim.enabled = true;

            if (forceReset) {
                anim.Rebind();
                anim.Update(0f);
            }

            SetAnimatorBool(anim, boolParam, open);
            if (!open) {
                TryPlayDoorState(anim, "Idle");
                TryPlayDoorState(anim, "Closed");
            }

            anim.Update(0f);
        }

        /// <summary>
        /// Sets animators and blockers for every pair, then eases each Animator-less leaf's
        /// localPosition from where it stands to its cached target over doorAnimSec; rotation is
        /// not animated. The arrays are sized to doorPairs, and entries for skipped or animated
        /// leaves stay zero and are never written, because each loop repeats the same checks.
        /// </summary>
        private IEnumerator AnimateDoorsRoutine(int openCount) {
            int n = doorPairs.Length;
            Vector3[] lFrom = new Vector3[n], lTo = new Vector3[n];
            Vector3[] rFrom = new Vector3[n], rTo = new Vector3[n];

            for (int i = 0; i < n; i++) {
                bool open = i < openCount;
                DoorPair p = doorPairs[i];
                if (p == null)
                    continue;
                PairPoses pp = i < _poses.Count ? _poses[i] : default;

                if (p.leftDoor != null) {
                    // The start is the leaf's present position, not a cached pose, so a slide cut
                    // short by a new stage resumes from where it stopped. For a pair index past
                    // _poses, the default pose gives the zero vector as target.
                    if (ResolvePairAnimator(p) == null && ResolveLeafAnimator(p, true) == null) {
                        lFrom[i] = p.leftDoor.localPosition;
                        lTo[i] = open ? pp.left.openLocal : pp.left.closedLocal;
                    }
                    // The ?? passes the pair or leaf Animator when there is one, which makes
                    // SetSolidBlocker skip the blocker. For a sliding leaf the null result
                    // switches the blocker when the slide starts, not when it ends.
                    SetSolidBlocker(p.leftSolidBlocker, open, p.leftDoor, ResolvePairAnimator(p) ?? ResolveLeafAnimator(p, true));
                }

                if (p.rightDoor != null) {
                    if (ResolvePairAnimator(p) == null && ResolveLeafAnimator(p, false) == null) {
                        rFrom[i] = p.rightDoor.localPosition;
                        rTo[i] = open ? pp.right.openLocal : pp.right.closedLocal;
                    }
                    SetSolidBlocker(p.rightSolidBlocker, open, p.rightDoor, ResolvePairAnimator(p) ?? ResolveLeafAnimator(p, false));
                }

                string openParamL = ResolveLeftOpenParam(p, defaultDoorOpenBoolParam);
                string openParamR = ResolveRightOpenParam(p, defaultDoorOpenBoolParam);
                Animator pairAnim = ResolvePairAnimator(p);
                // This runs before the first yield. For Animator-less leaves the per-leaf call
                // receives a null Animator and logs the missing-Animator warning when the leaf is
                // being opened.
                if (pairAnim != null)
                    SetPairAnimatorOpen(p, pairAnim, open, i);
                else {
                    SetDoorAnimatorOpen(ResolveLeafAnimator(p, true), openParamL, open, p.leftDoor);
                    SetDoorAnimatorOpen(ResolveLeafAnimator(p, false), openParamR, open, p.rightDoor);
                }
            }

            // Example with the default 1.1 s: at t = 0.275 the fraction is 0.25 and SmoothStep
            // gives 0.15625; at t = 0.55 it gives 0.5; once t reaches 1.1 the clamped fraction
            // gives 1, so the leaf lands on its target in the last frame.
            float dur = Mathf.Max(0.05f, doorAnimSec);
            float t = 0f;
            while (t < dur) {
                t += Time.deltaTime;
                float u = Mathf.SmoothStep(0f, 1f, t / dur);
                for (int i = 0; i < n; i++) {
                    DoorPair p = doorPairs[i];
                    if (p != null) {
                        Animator pairAnimK = ResolvePairAnimator(p);
                        if (p.leftDoor != null && pairAnimK == null && ResolveLeafAnimator(p, true) == null)
                            p.leftDoor.localPosition = Vector3.Lerp(lFrom[i], lTo[i], u);
                        if (p.rightDoor != null && pairAnimK == null && ResolveLeafAnimator(p, false) == null)
                            p.rightDoor.localPosition = Vector3.Lerp(rFrom[i], rTo[i], u);
                    }
                }
                yield return null;
            }

            // Writes each target once more after the loop, pinning the leaves to the exact cached
            // positions.
            for (int i = 0; i < n; i++) {
                DoorPair p = doorPairs[i];
                if (p != null) {
                    Animator pairAnim = doorPairs[i] != null ? ResolvePairAnimator(doorPairs[i]) : null;
                    if (p.leftDoor != null && pairAnim == null && ResolveLeafAnimator(p, true) == null)
                        p.leftDoor.localPosition = lTo[i];
                    if (p.rightDoor != null && pairAnim == null && ResolveLeafAnimator(p, false) == null)
                        p.rightDoor.localPosition = rTo[i];
                }
            }

            // Clearing this lets a later ApplyDoorStage with an unchanged stage take its shortcut
            // again.
            _doorAnimRoutine = null;
        }

        /// <summary>
        /// Switches a separate blocking collider off while the door is open and on while it is
        /// closed. Triggers are ignored, and animated doors leave their blocker alone. A collider
        /// on the leaf or its children is skipped, since it moves with the leaf.
        /// </summary>
        private static void SetSolidBlocker(Collider col, bool doorOpen, Transform doorLeaf, Animator doorAnim) {
            if (col == null || col.isTrigger)
                return;
            if (doorAnim != null)
                return;
            if (doorLeaf != null && (col.transform == doorLeaf || col.transform.IsChildOf(doorLeaf)))
                return;
            col.enabled = !doorOpen;
        }

        /// <summary>
        /// Moves each live player whose PhotonView is owned by this client to the stage 3 points in
        /// turn; nothing happens outside a room or without points. The counter advances even when
        /// the chosen point is null, so that player stays put and the next one takes the following
        /// point. Example: three points and four local players use indices 0, 1, 2, 0.
        /// </summary>
        public void TeleportAllToStage3() {
            if (stage3SpawnPoints == null || stage3SpawnPoints.Length == 0)
                return;
            if (!MultiplayerNetwork.inRoom)
                return;
            Debug.Log("[Stalker] teleport all to stage3");
            int i = 0;
            foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats()) {
                if (ps == null || ps.PlayerPhotonView == null || !ps.PlayerPhotonView.isMine || !ps.isAlive)
                    continue;
                Transform spawn = stage3SpawnPoints[i % stage3SpawnPoints.Length];
                i++;
                if (spawn == null)
                    continue;
                // An enabled CharacterController is switched off for the move and back on after
                // it, so it does not overwrite the direct transform change. A controller that was
                // already off stays off.
                CharacterController cc = ps.GetComponent<CharacterController>();
                bool ccWasEnabled = cc != null && cc.enabled;
                if (ccWasEnabled)
                    cc.enabled = false;
                ps.transform.position = spawn.position;
                ps.transform.rotation = spawn.rotation;
                if (ccWasEnabled)
                    cc.enabled = true;
            }
        }

        public bool HasStage3SpawnPoints() =>
            stage3SpawnPoints != null && stage3SpawnPoints.Length > 0;

        /// <summary>
        /// The slot picks a point by modulo, so slot 7 with three points returns index 1. The
        /// outputs are zero and identity whenever false is returned.
        /// </summary>
        public bool TryGetStage3Spawn(int slot, out Vector3 pos, out Quaternion rot) {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            if (stage3SpawnPoints == null || stage3SpawnPoints.Length == 0)
                return false;
            Transform spawn = stage3SpawnPoints[slot % stage3SpawnPoints.Length];
            if (spawn == null)
                return false;
            pos = spawn.position;
            rot = spawn.rotation;
            return true;
        }

        public bool HasStage4SpawnPoints() =>
            stage4SpawnPoints != null && stage4SpawnPoints.Length > 0;

        public bool TryGetStage4Spawn(int slot, out Vector3 pos, out Quaternion rot) {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            if (stage4SpawnPoints == null || stage4SpawnPoints.Length == 0)
                return false;
            Transform spawn = stage4SpawnPoints[slot % stage4SpawnPoints.Length];
            if (spawn == null)
                return false;
            pos = spawn.position;
            rot = spawn.rotation;
            return true;
        }

        /// <summary>Показать только карту текущего stage3/stage4 (группы в иерархии карты).</summary>
        public void ApplyStageArea(int stage) {
            // Any stage other than 3 or 4 deactivates both assigned roots; for example, stage 0
            // hides both. Tile colours are refreshed only when one of the two areas is shown.
            if (stage3AreaRoot != null)
                stage3AreaRoot.SetActive(stage == 3);
            if (stage4AreaRoot != null)
                stage4AreaRoot.SetActive(stage == 4);
            if (stage == 3 || stage == 4)
                StalkerTileRoundState.RefreshAllTileColors();
        }

        public Transform Stage4AreaRoot => ResolveStage4AreaRootTransform();

        /// <summary>
        /// The Inspector field wins. Otherwise this returns the child found by name in Awake, or
        /// null when neither exists.
        /// </summary>
        private Transform ResolveStage4AreaRootTransform() {
            if (stage4AreaRoot != null)
                return stage4AreaRoot.transform;
            return _resolvedStage4AreaRoot;
        }

        /// <summary>
        /// Runs in Awake only when nothing is assigned yet. It takes the first descendant, inactive
        /// ones included, whose name contains "stage4" plus one of "area", "play" or "tile",
        /// ignoring case. Example: "Stage4_PlayArea" matches and "Stage4Spawns" does not. The
        /// controller's own Transform is skipped.
        /// </summary>
        private void TryResolveStageAreaRoots() {
            if (stage4AreaRoot != null || _resolvedStage4AreaRoot != null)
                return;
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) {
                Transform t = all[i];
                if (t == null || t == transform)
                    continue;
                string n = t.name;
                if (n.IndexOf("stage4", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (n.IndexOf("area", StringComparison.OrdinalIgnoreCase) < 0
                    && n.IndexOf("play", StringComparison.OrdinalIgnoreCase) < 0
                    && n.IndexOf("tile", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _resolvedStage4AreaRoot = t;
                Debug.Log("[Stalker] auto-resolved Stage4 Area Root: " + t.name);
                return;
            }
        }

        /// <summary>
        /// Moves only the local player's object, the GameObject stored in
        /// MultiplayerNetwork.player.TagObject. The slot is the absolute player ID, so ID 5 with
        /// two points uses index 1. The controller is disabled for the move, PlaceFeetOnGround gets
        /// the spawn position and the controller, and the controller is then enabled even if it was
        /// off before.
        /// </summary>
        private static void TeleportLocalToSpawnPoints(Transform[] points, string logLabel) {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return;
            if (points == null || points.Length == 0)
                return;
            GameObject me = MultiplayerNetwork.player.TagObject as GameObject;
            if (me == null)
                return;
            int slot = Mathf.Abs(MultiplayerNetwork.player.ID);
            Transform spawn = points[slot % points.Length];
            if (spawn == null)
                return;
            CharacterController cc = me.GetComponent<CharacterController>();
            if (cc != null)
                cc.enabled = false;
            me.transform.position = spawn.position;
            me.transform.rotation = spawn.rotation;
            if (cc != null) {
                CharacterSpawnPlacement.PlaceFeetOnGround(me.transform, cc, spawn.position);
                cc.enabled = true;
            }

            Debug.Log($"[Stalker] {logLabel} slot={slot} pos={spawn.position}");
        }

        /// <summary>
        /// These static entry points resolve the map instance first and warn when it is missing or
        /// has no points for that stage. TeleportAllToStage3 instead moves every locally owned live
        /// player.
        /// </summary>
        public static void TeleportLocalPlayerToStage4() {
            StalkerMapController map = Resolve();
            if (map == null || !map.HasStage4SpawnPoints()) {
                Debug.LogWarning("[Stalker] stage4SpawnPoints не назначены в StalkerMapController");
                return;
            }
            TeleportLocalToSpawnPoints(map.stage4SpawnPoints, "stage4 spawn");
        }

        public static void TeleportLocalPlayerToStage3() {
            StalkerMapController map = Resolve();
            if (map == null || !map.HasStage3SpawnPoints()) {
                Debug.LogWarning("[Stalker] stage3SpawnPoints не назначены в StalkerMapController");
                return;
            }
            TeleportLocalToSpawnPoints(map.stage3SpawnPoints, "stage3 spawn");
        }

        /// <summary>
        /// Inspector data for one pair. Positions come from markers, or from the closed pose plus a
        /// distance along an axis. Bool names go through the Resolve*Param fallbacks, where blank
        /// strings count as unset.
        /// </summary>
        [Serializable]
        public class DoorPair {
            [Tooltip("Animator на раме. Один клип на обе двери: Bool Open_R=true открыто, Idle=true закрыто.")]
            public Animator pairAnimator;

            [FormerlySerializedAs("leftDoor")]
            public Transform leftDoor;

            [Tooltip("Маркер ЗАКРЫТО (пустой GO). Если пусто — позиция leftDoor при Cache.")]
            public Transform leftClosedMarker;

            [Tooltip("Маркер ОТКРЫТО. Если пусто — closed + leftOpenDistance по leftOpenAxis.")]
            public Transform leftOpenMarker;

            [FormerlySerializedAs("leftBlocker")]
            public Collider leftSolidBlocker;

            [Tooltip("Если задан — дверь открывается Animator (bool Open), а не сдвиг Transform.")]
            public Animator leftAnimator;

            [FormerlySerializedAs("rightDoor")]
            public Transform rightDoor;

            public Transform rightClosedMarker;

            public Transform rightOpenMarker;

            [FormerlySerializedAs("rightBlocker")]
            public Collider rightSolidBlocker;

            public Animator rightAnimator;

            [Tooltip("Bool «открыто» (один на пару, клип двигает обе створки).")]
            public string pairOpenBoolParam = "Open_R";

            [Tooltip("Bool «закрыто» (Idle). При открытии = false.")]
            public string pairIdleBoolParam = "Idle";

            /// <summary>
            /// Used only when the matching open marker is empty. In Awake, a value of 0 or below is
            /// replaced by openOffset when openOffset is positive.
            /// </summary>
            public float leftOpenDistance = 3f;
            public DoorSlideAxis leftOpenAxis = DoorSlideAxis.ParentLeft;
            public float rightOpenDistance = 3f;
            public DoorSlideAxis rightOpenAxis = DoorSlideAxis.ParentRight;

            /// <summary>
            /// Read only by MigrateLegacyOpenDistance, as the source for empty per-leaf distances.
            /// </summary>
            [FormerlySerializedAs("openOffset")]
            public float openOffset = 3f;

            [Tooltip("Устаревшее: отдельная левая дверь со своим Animator.")]
            public string leftOpenBoolParam = "";

            [Tooltip("Отдельная правая дверь со своим Animator. Для pairAnimator не нужно.")]
            public string rightOpenBoolParam = "Open_R";

            [Tooltip("Fallback для пары или одной створки.")]
            public string openBoolParam = "";
        }

        /// <summary>Ось смещения открытой позиции, если не заданы маркеры. По умолчанию: левая створка — ParentLeft, правая — ParentRight.</summary>
        public enum DoorSlideAxis {
            ParentRight,
            ParentLeft,
            ParentForward,
            ParentBack,
            ParentUp,
            ParentDown,
            DoorLocalX,
            DoorLocalNegX,
            DoorLocalZ,
            DoorLocalNegZ
        }

        /// <summary>
        /// Cached pose of one leaf in its parent's local space; a pose built for a missing door
        /// keeps its default values.
        /// </summary>
        private struct LeafPose {
            public Vector3 closedLocal;
            public Vector3 openLocal;
            public Quaternion closedLocalRot;
            public Quaternion openLocalRot;
        }

        /// <summary>
        /// Entry of _poses at the same index as its DoorPair.
        /// </summary>
        private struct PairPoses {
            public LeafPose left;
            public LeafPose right;
        }
    }
}
