/*
 * Registers a hit with the stalker game logic's OnLocalHazardHit when the local player touches
 * this hazard's colliders. Colliders are gathered into a kill-zone set on Awake, OnEnable and
 * Start. Trigger colliders get a StalkerTriggerRelay that calls back into
 * NotifyColliderEnter/Stay/Exit, and FixedUpdate also polls the local player's capsule against
 * every zone, so solid colliders and missed physics events still register. Both paths pass through
 * CanHitPlayer, which checks dev options, player health and match phase, and TryHitPlayer, which
 * throttles repeated stay hits per player. Lava and fall zones also share a static counter that
 * starts and stops a looping sound.
 */
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Триггерная зона хазарда (лазер/блок/плитка).
    /// Место в иерархии не важно — биндит все Collider в детях (в т.ч. объекты из префаба).
    /// Два пути: OnTriggerStay (когда игрок внутри) + poll капсулы локального игрока в FixedUpdate.
    /// </summary>
    [DisallowMultipleComponent]
    public class StalkerHazardTrigger : MonoBehaviour
    {
        /// <summary>
        /// Passed to the hit handler as the hazard name. It is trimmed and lower-cased before being
        /// compared with "laser", "tile", "lava" and "fall", which select the immunity, grace and
        /// sound rules. A blank value is dispatched as "laser".
        /// </summary>
        [Tooltip("Подпись в килфиде: laser, fall, tile…")]
        [SerializeField] private string hazardType = "laser";

        /// <summary>
        /// When true, BindTriggerColliders also binds every collider under this object, including
        /// inactive ones, after the explicit list and the object's own collider.
        /// </summary>
        [SerializeField] private bool bindAllChildTriggers = true;

        /// <summary>
        /// The explicit list is bound first. The object's own collider and, if enabled, all
        /// children are bound after it, and the seen set in BindTriggerColliders drops duplicates.
        /// </summary>
        [Tooltip("Явно укажи коллайдеры (Box/Mesh/Capsule…). Пусто = все Collider в детях + на этом GO.")]
        [SerializeField] private Collider[] hazardTriggers;

        /// <summary>
        /// Solid colliders raise no trigger callbacks, so an accepted solid collider can only kill
        /// through the FixedUpdate poll. When this is false, solid colliders are skipped during
        /// binding.
        /// </summary>
        [Tooltip("Если коллайдер не trigger — всё равно убивать через poll (MeshCollider без isTrigger).")]
        [SerializeField] private bool acceptSolidColliders = true;

        /// <summary>
        /// Gates DbgThrottled output and the BIND success logs only. Warnings, errors and the
        /// direct Debug.Log calls in the enter, poll and hit paths ignore it.
        /// </summary>
        [SerializeField] private bool verboseLogs = true;

        /// <summary>
        /// Prefixes every log line and the source string passed to OnLocalHazardHit.
        /// </summary>
        public const string LogTag = "SG_TRIG_KILL";
        /// <summary>
        /// Minimum gap between two stay hits on the same player. Enter and poll hits are forced and
        /// skip this gap.
        /// </summary>
        private const float StayHitIntervalSec = 0.25f;
        /// <summary>
        /// Poll gate measured in game time. With a 0.02 s fixed step, roughly two or three
        /// FixedUpdate calls are skipped between polls.
        /// </summary>
        private const float PollIntervalSec = 0.06f;
        /// <summary>
        /// Each debug key logs at most once per this many seconds.
        /// </summary>
        private const float DbgThrottleSec = 1.5f;

        /// <summary>
        /// Keyed by PlayerStats instance ID. The value is the earliest Time.time at which the next
        /// stay hit may land. Exit removes the entry.
        /// </summary>
        private readonly Dictionary<int, float> _nextStayHitByPlayer = new Dictionary<int, float>();
        /// <summary>
        /// Rebuilt from scratch on every bind. Read by the poll and by IsValidKillZone. If it is
        /// empty, polling stops and every relay event except one with a null relay is rejected.
        /// </summary>
        private readonly HashSet<Collider> _killZones = new HashSet<Collider>();
        /// <summary>
        /// Throttle deadline per debug key, used only by DbgThrottled.
        /// </summary>
        private readonly Dictionary<string, float> _nextDbgAt = new Dictionary<string, float>();

        /// <summary>
        /// Local player components cached by TryGetLocalPlayer. They are reused only while
        /// TagObject is still the same object and the player is alive and owned locally. Spawn and
        /// respawn events and OnDisable clear them.
        /// </summary>
        PlayerStats _cachedLocalStats;
        CharacterController _cachedLocalCc;
        GameObject _cachedLocalGo;
        float _nextOverlapPollAt;
        string _instanceTag;
        /// <summary>
        /// Records whether this instance has already added itself to the shared lava counter, so
        /// staying inside a zone counts it only once.
        /// </summary>
        bool _lavaZoneCounted;

        /// <summary>
        /// Shared by all hazard instances. The loop sound stops only when the count returns to
        /// zero, so overlapping lava zones keep it playing.
        /// </summary>
        static int _localLavaZoneCount;

        void Awake()
        {
            // Built first so the rigidbody and binding logs that follow can include it.
            _instanceTag = $"{name}#{GetInstanceID()}";
            // Runs before binding so the hazard has a kinematic body before any trigger callbacks
            // arrive.
            EnsureKinematicRigidbody();
            BindTriggerColliders();
        }

        void OnEnable()
        {
            // Rebinds because children or their colliders may have changed while the object was
            // disabled.
            BindTriggerColliders();
            // A spawn or respawn creates a new player object, so clearing the cache forces the
            // next poll to look up the new TagObject.
            EventManager.StartListening("OnPlayerRespawn", InvalidateLocalPlayerCache);
            EventManager.StartListening("OnPlayerSpawn", InvalidateLocalPlayerCache);
        }

        void OnDisable()
        {
            // Mirrors the subscriptions in OnEnable, so re-enabling does not add duplicate
            // listeners.
            EventManager.StopListening("OnPlayerRespawn", InvalidateLocalPlayerCache);
            EventManager.StopListening("OnPlayerSpawn", InvalidateLocalPlayerCache);
            InvalidateLocalPlayerCache();
        }

        void InvalidateLocalPlayerCache()
        {
            // With these cleared, the fast path in TryGetLocalPlayer fails and a full lookup runs.
            _cachedLocalStats = null;
            _cachedLocalCc = null;
            _cachedLocalGo = null;
        }

        void Start()
        {
            // Third bind, so colliders added to children after this object's Awake and OnEnable
            // are included.
            BindTriggerColliders();
        }

        /// <summary>Без кинематического Rigidbody на стенах PhysX может не слать TriggerStay.</summary>
        void EnsureKinematicRigidbody()
        {
            // An existing Rigidbody is reused, but it is still forced to kinematic without
            // gravity, so the hazard never moves under physics.
            var rb = GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = gameObject.AddComponent<Rigidbody>();
            }

            rb.isKinematic = true;
            rb.useGravity = false;
            DbgThrottled("rb", $"{LogTag} rb=kinematic go={_instanceTag}");
        }

        void BindTriggerColliders()
        {
            // Cleared first, so colliders removed since the last bind drop out of the zone set.
            _killZones.Clear();
            var seen = new HashSet<Collider>();
            var boundNames = new List<string>();
            var skipped = new List<string>();

            if (hazardTriggers != null && hazardTriggers.Length > 0)
            {
                foreach (Collider col in hazardTriggers)
                {
                    TryBindKillZone(col, seen, boundNames, skipped);
                }
            }

            // The object's own collider is bound even when bindAllChildTriggers is false.
            TryBindKillZone(GetComponent<Collider>(), seen, boundNames, skipped);

            if (bindAllChildTriggers)
            {
                // The true argument includes colliders on inactive children. Those zones are still
                // skipped by the poll until they become active.
                var all = GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    TryBindKillZone(all[i], seen, boundNames, skipped);
                }
            }

            // With no zones the method logs a warning and returns. FixedUpdate then does nothing.
            if (_killZones.Count == 0)
            {
                Debug.LogWarning($"{LogTag} NO_ZONES go={_instanceTag} type={hazardType} — повесь Collider (Mesh/Box) на этот GO или дочерний объект. skipped=[{string.Join(", ", skipped)}]");
                return;
            }

            if (verboseLogs)
            {
                Debug.Log($"{LogTag} BIND ok go={_instanceTag} type={hazardType} zones={_killZones.Count} [{string.Join(", ", boundNames)}] solidOk={acceptSolidColliders}");
                if (skipped.Count > 0)
                {
                    Debug.Log($"{LogTag} BIND skipped [{string.Join(", ", skipped)}]");
                }
            }
        }

        void TryBindKillZone(Collider col, HashSet<Collider> seen, List<string> boundNames, List<string> skipped)
        {
            // Null entries can come from an unset slot in the explicit array or from GetComponent
            // on an object without a collider.
            if (col == null)
            {
                return;
            }

            // Colliders under a PlayerStats belong to a player, so binding them would turn the
            // player's own body into a hazard.
            if (col.GetComponentInParent<PlayerStats>() != null)
            {
                skipped.Add($"{col.name}(player)");
                return;
            }

            if (!col.isTrigger && !acceptSolidColliders)
            {
                skipped.Add($"{col.name}(solid)");
                return;
            }

            // Later duplicates of an already bound collider are dropped without being listed as
            // skipped.
            if (!seen.Add(col))
            {
                return;
            }

            _killZones.Add(col);
            string mode = col.isTrigger ? "trigger" : col.GetType().Name;
            boundNames.Add($"{col.name}[{mode}]");

            // Only trigger colliders get a relay, because only they produce the trigger events the
            // relay forwards. An existing relay is reused and rebound on every bind.
            if (col.isTrigger)
            {
                var relay = col.GetComponent<StalkerTriggerRelay>();
                if (relay == null)
                {
                    relay = col.gameObject.AddComponent<StalkerTriggerRelay>();
                }

                relay.Bind(this);
            }
        }

        void FixedUpdate()
        {
            // No zones means nothing to test, which also skips the local player lookup.
            if (_killZones.Count == 0)
            {
                return;
            }

            if (Time.time < _nextOverlapPollAt)
            {
                return;
            }

            // The deadline is set before the player checks, so a failed lookup also waits a full
            // interval before trying again.
            _nextOverlapPollAt = Time.time + PollIntervalSec;

            if (!TryGetLocalPlayer(out var stats, out var cc, "poll"))
            {
                return;
            }

            // Blocked polls log once per reason per throttle window, along with the current phase
            // label.
            if (!CanHitPlayer(stats, "poll", out string blockReason))
            {
                DbgThrottled($"block-{blockReason}", $"{LogTag} POLL blocked reason={blockReason} go={_instanceTag} phase={GetPhaseLabel()}");
                return;
            }

            if (!IsPlayerInsideAnyKillZone(cc, stats.transform, out string zoneName))
            {
                DbgThrottled("outside", $"{LogTag} POLL outside go={_instanceTag} player={stats.name} pos={stats.transform.position}");
                return;
            }

            Debug.Log($"{LogTag} POLL inside zone={zoneName} go={_instanceTag} player={stats.name} -> TryHit");
            // Forced, so poll hits ignore the stay throttle. Any further rate limit is up to
            // CanHitPlayer and OnLocalHazardHit.
            TryHitPlayer(stats, force: true, source: $"poll:{zoneName}");
        }

        bool TryGetLocalPlayer(out PlayerStats stats, out CharacterController cc, string ctx)
        {
            // Reads the network player's TagObject only while in a room, so the cache check below
            // cannot touch a missing player.
            GameObject tag = MultiplayerNetwork.inRoom &&
                MultiplayerNetwork.player != null
                    ? MultiplayerNetwork.player.TagObject as GameObject
                    : null;
            // Fast path: the cache is used only when it points at the current TagObject and the
            // player is still alive, has a positive PlayerHealth and is owned locally.
            if (tag != null && _cachedLocalGo == tag && _cachedLocalStats != null && _cachedLocalCc != null &&
                _cachedLocalStats.isAlive && _cachedLocalStats.PlayerHealth > 0 &&
                _cachedLocalStats.PlayerPhotonView != null && _cachedLocalStats.PlayerPhotonView.isMine)
            {
                stats = _cachedLocalStats;
                cc = _cachedLocalCc;
                return true;
            }

            // Any cache miss clears all three fields. A partial cache therefore never survives
            // into the full lookup.
            InvalidateLocalPlayerCache();
            stats = null;
            cc = null;

            if (!MultiplayerNetwork.inRoom)
            {
                DbgThrottled("no-room", $"{LogTag} {ctx} no Photon room go={_instanceTag}");
                return false;
            }

            if (MultiplayerNetwork.player == null)
            {
                DbgThrottled("no-player", $"{LogTag} {ctx} MultiplayerNetwork.player=null go={_instanceTag}");
                return false;
            }

            var local = MultiplayerNetwork.player.TagObject as GameObject;
            if (local == null)
            {
                DbgThrottled("no-tagobj", $"{LogTag} {ctx} TagObject=null (не заспавнен?) go={_instanceTag}");
                return false;
            }

            // Looks on the TagObject itself first, then in its children including inactive ones.
            stats = local.GetComponent<PlayerStats>() ?? local.GetComponentInChildren<PlayerStats>(true);
            cc = local.GetComponent<CharacterController>() ?? local.GetComponentInChildren<CharacterController>(true);

            if (stats == null)
            {
                DbgThrottled("no-stats", $"{LogTag} {ctx} PlayerStats not found on={local.name} hazard={_instanceTag}");
                return false;
            }

            if (cc == null)
            {
                DbgThrottled("no-cc", $"{LogTag} {ctx} CharacterController not found on={local.name} hazard={_instanceTag}");
                return false;
            }

            if (stats.PlayerPhotonView == null)
            {
                DbgThrottled("no-pv", $"{LogTag} {ctx} PlayerPhotonView=null on={local.name}");
                return false;
            }

            if (!stats.PlayerPhotonView.isMine)
            {
                DbgThrottled("not-mine", $"{LogTag} {ctx} not isMine id={stats.PlayerPhotonView.viewID}");
                return false;
            }

            // A dead or zero-health player is rejected, so it never enters the cache.
            if (!stats.isAlive || stats.PlayerHealth <= 0)
            {
                DbgThrottled("dead", $"{LogTag} {ctx} player dead hp={stats.PlayerHealth}");
                return false;
            }

            // Cached only after every check above has passed.
            _cachedLocalStats = stats;
            _cachedLocalCc = cc;
            _cachedLocalGo = local;

            return true;
        }

        /// <summary>
        /// Uses the largest axis of lossyScale for both radius and height, and keeps the radius at
        /// least 0.05. The height here is half the controller height, at least the radius, so
        /// bottom and top are the centres of the end spheres. Example: height 2, radius 0.5, scale
        /// 1 gives a half height of 1 and a halfSegment of 0.5, so both ends sit 0.5 above and
        /// below the centre.
        /// </summary>
        static void GetPlayerCapsule(CharacterController cc, Transform root, out Vector3 bottom, out Vector3 top, out float radius)
        {
            float scale = Mathf.Max(root.lossyScale.x, root.lossyScale.y, root.lossyScale.z);
            radius = Mathf.Max(0.05f, cc.radius * scale);
            float height = Mathf.Max(radius, cc.height * scale * 0.5f);
            Vector3 center = root.TransformPoint(cc.center);
            float halfSegment = Mathf.Max(0f, height - radius);
            bottom = center - Vector3.up * halfSegment;
            top = center + Vector3.up * halfSegment;
        }

        /// <summary>
        /// Returns the first active, enabled zone that contains a probe point, overlaps the
        /// capsule, or lies within tolerance of it. zoneName is set only on success.
        /// </summary>
        bool IsPlayerInsideAnyKillZone(CharacterController cc, Transform root, out string zoneName)
        {
            zoneName = "";
            GetPlayerCapsule(cc, root, out var p0, out var p1, out float radius);
            Vector3 center = (p0 + p1) * 0.5f;

            // Six probes: the capsule centre, both end-sphere centres, the feet at root.position,
            // and one and two radii above the feet.
            var probes = new[]
            {
                center,
                p0,
                p1,
                root.position,
                root.position + Vector3.up * radius,
                root.position + Vector3.up * (radius * 2f)
            };

            // Zones are tested in HashSet order, so when several zones match, the reported name is
            // not fixed.
            foreach (var zone in _killZones)
            {
                if (zone == null)
                {
                    continue;
                }

                if (!zone.enabled)
                {
                    DbgThrottled($"zone-off-{zone.GetInstanceID()}", $"{LogTag} zone disabled={zone.name}");
                    continue;
                }

                if (!zone.gameObject.activeInHierarchy)
                {
                    DbgThrottled($"zone-inactive-{zone.GetInstanceID()}", $"{LogTag} zone inactive={zone.name}");
                    continue;
                }

                for (int i = 0; i < probes.Length; i++)
                {
                    if (IsPointInsideTrigger(zone, probes[i]))
                    {
                        zoneName = zone.name;
                        return true;
                    }
                }

                // ~0 selects every layer, and Collide includes triggers, so the result holds
                // whatever the capsule touches.
                Collider[] overlaps = Physics.OverlapCapsule(p0, p1, radius, ~0, QueryTriggerInteraction.Collide);
                if (overlaps != null)
                {
                    for (int o = 0; o < overlaps.Length; o++)
                    {
                        Collider oc = overlaps[o];
                        // A match is the zone itself, a collider under the zone, or a collider
                        // above it, so compound hazards built from nested objects still count.
                        if (oc == zone ||
                            oc.transform.IsChildOf(zone.transform) ||
                            zone.transform.IsChildOf(oc.transform))
                        {
                            zoneName = zone.name;
                            return true;
                        }
                    }

                    // For a solid zone the centre is tested against its world-space bounds, which
                    // can be larger than the real shape.
                    if (!zone.isTrigger)
                    {
                        if (zone.bounds.Contains(center))
                        {
                            zoneName = zone.name;
                            return true;
                        }
                    }

                    Vector3 closest = zone.ClosestPoint(center);
                    // Tolerance: the squared distance may reach 1.1 r². For r = 0.5 that is 0.275,
                    // about 0.524 units instead of 0.5.
                    if ((closest - center).sqrMagnitude <= radius * radius * 1.1f)
                    {
                        zoneName = zone.name;
                        return true;
                    }

                    // The same tolerance is measured from both end-sphere centres, which catches
                    // zones touching only the head or feet.
                    if ((closest - p0).sqrMagnitude <= radius * radius * 1.1f ||
                        (closest - p1).sqrMagnitude <= radius * radius * 1.1f)
                    {
                        zoneName = zone.name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Transforms the point into the collider's local space, so position and rotation are
        /// handled. Sizes are then compared in local units.
        /// </summary>
        static bool IsPointInsideTrigger(Collider col, Vector3 worldPoint)
        {
            if (col == null)
            {
                return false;
            }

            if (col is BoxCollider box)
            {
                Vector3 local = col.transform.InverseTransformPoint(worldPoint);
                Vector3 c = box.center;
                Vector3 h = box.size * 0.5f;
                // Inclusive on every face, so a point exactly on the surface counts as inside.
                return local.x >= c.x - h.x && local.x <= c.x + h.x &&
                       local.y >= c.y - h.y && local.y <= c.y + h.y &&
                       local.z >= c.z - h.z && local.z <= c.z + h.z;
            }

            if (col is SphereCollider sphere)
            {
                Vector3 local = col.transform.InverseTransformPoint(worldPoint);
                return (local - sphere.center).sqrMagnitude <= sphere.radius * sphere.radius;
            }

            if (col is CapsuleCollider capsule)
            {
                Vector3 local = col.transform.InverseTransformPoint(worldPoint);
                // Direction 0, 1 and 2 select the local x, y and z axes.
                Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                // Clamped at zero, so a capsule no taller than its diameter is tested as a sphere.
                float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
                Vector3 a = capsule.center - axis * half;
                Vector3 b = capsule.center + axis * half;
                return DistancePointToSegment(local, a, b) <= capsule.radius;
            }

            // Mesh and other collider types fall back to the world-space bounding box.
            return col.bounds.Contains(worldPoint);
        }

        static float DistancePointToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // t is the projection of p onto the segment, clamped to 0–1. A segment with squared
            // length below 0.0001 is treated as the point a. Example: a=(0,0,0), b=(0,2,0),
            // p=(1,3,0) gives 6/4 clamped to 1, so the distance from b is about 1.414.
            float t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }

        public void NotifyColliderEnter(Collider other, StalkerTriggerRelay source)
        {
            string sourceName = source != null ? source.name : "?";
            Debug.Log($"{LogTag} OnTriggerEnter other={other?.name} zone={sourceName} hazard={_instanceTag}");

            // Rejects relays whose collider is not in this hazard's zone set. A null relay is
            // accepted whenever any zone is bound.
            if (!IsValidKillZone(source))
            {
                Debug.LogWarning($"{LogTag} ENTER invalid zone relay={sourceName} hazard={_instanceTag}");
                return;
            }

            // Starts the lava loop before the hit. The lookup result is discarded, and the player
            // is resolved again below to get the failure reason.
            if (TryResolveLocalPlayer(other, out var statsEnter, "enter", out _))
            {
                UpdateLavaLoopForLocalPlayer(true);
            }

            if (!TryResolveLocalPlayer(other, out var stats, "enter", out string failReason))
            {
                DbgThrottled($"enter-fail-{failReason}", $"{LogTag} ENTER no local player reason={failReason} other={other?.name}");
                return;
            }

            Debug.Log($"{LogTag} ENTER ok player={stats.name} -> TryHit");
            // Forced, so an enter always reaches CanHitPlayer regardless of the stay throttle.
            TryHitPlayer(stats, force: true, source: $"enter:{sourceName}");
        }

        /// <summary>
        /// Runs silently on every physics step while inside. The counter guard keeps the lava count
        /// from rising, and the unforced hit lands at most once per 0.25 s per player.
        /// </summary>
        public void NotifyColliderStay(Collider other, StalkerTriggerRelay source)
        {
            if (!IsValidKillZone(source))
            {
                return;
            }

            if (!TryResolveLocalPlayer(other, out var stats, "stay", out _))
            {
                return;
            }

            UpdateLavaLoopForLocalPlayer(true);
            TryHitPlayer(stats, force: false, source: "stay");
        }

        public void NotifyColliderExit(Collider other, StalkerTriggerRelay source)
        {
            if (other == null)
            {
                return;
            }

            Debug.Log($"{LogTag} OnTriggerExit other={other.name} hazard={_instanceTag}");

            // A player who died inside still has stats set with a reason starting with "dead".
            // That case also clears the throttle entry and releases the lava count.
            bool resolvedExit = TryResolveLocalPlayer(other, out var stats, "exit", out string exitFailReason);
            if (resolvedExit || (stats != null && exitFailReason.StartsWith("dead")))
            {
                // Removing the entry lets a re-entering player be hit by stay immediately.
                _nextStayHitByPlayer.Remove(stats.GetInstanceID());
                UpdateLavaLoopForLocalPlayer(false);
            }
        }

        void UpdateLavaLoopForLocalPlayer(bool inside)
        {
            // Only lava and fall hazards drive the loop. The comparison uses trimmed, lower-cased
            // text.
            string type = string.IsNullOrWhiteSpace(hazardType) ? "" : hazardType.Trim().ToLowerInvariant();
            if (type != "lava" && type != "fall")
            {
                return;
            }

            var stalker = StalkerManager.Resolve();
            // The counter and sound change only while stage 4 is active.
            if (stalker == null || !stalker.IsStage4Active())
            {
                return;
            }

            if (inside)
            {
                if (!_lavaZoneCounted)
                {
                    _lavaZoneCounted = true;
                    _localLavaZoneCount++;
                }

                // Called on every inside update, not just the first. Only the counter is guarded.
                PlayerStatusManager.EnsureExists()?.PlaySgLavaLoop(true);
            }
            else
            {
                if (!_lavaZoneCounted)
                {
                    return;
                }

                _lavaZoneCounted = false;
                // Clamped at zero. Example: entering two overlapping lava zones gives 2. Leaving
                // one gives 1 and the loop keeps playing; leaving the second gives 0 and the loop
                // stops.
                _localLavaZoneCount = Mathf.Max(0, _localLavaZoneCount - 1);
                if (_localLavaZoneCount == 0)
                {
                    PlayerStatusManager.EnsureExists()?.PlaySgLavaLoop(false);
                }
            }
        }

        bool IsValidKillZone(StalkerTriggerRelay source)
        {
            if (source == null)
            {
                return _killZones.Count > 0;
            }

            // Valid only when the relay's own collider was bound by this hazard.
            Collider col = source.GetComponent<Collider>();
            return col != null && _killZones.Contains(col);
        }

        static bool TryResolveLocalPlayer(Collider other, out PlayerStats stats, string ctx, out string failReason)
        {
            stats = null;
            failReason = "";

            if (other == null)
            {
                failReason = "other-null";
                return false;
            }

            // GetComponentInParent also checks the collider's own object. The attached rigidbody
            // is tried next for colliders whose owning body sits elsewhere.
            stats = other.GetComponentInParent<PlayerStats>();
            if (stats == null)
            {
                stats = other.GetComponent<PlayerStats>();
            }

            if (stats == null && other.attachedRigidbody != null)
            {
                stats = other.attachedRigidbody.GetComponentInParent<PlayerStats>();
            }

            if (stats == null)
            {
                failReason = $"no-PlayerStats on={other.name} type={other.GetType().Name}";
                return false;
            }

            if (stats.PlayerPhotonView == null)
            {
                failReason = "no-NetworkView";
                return false;
            }

            if (!stats.PlayerPhotonView.isMine)
            {
                failReason = $"not-mine view={stats.PlayerPhotonView.viewID}";
                return false;
            }

            if (!stats.isAlive || stats.PlayerHealth <= 0)
            {
                // The "dead" prefix is checked by NotifyColliderExit, so the prefix must stay as
                // it is.
                failReason = $"dead hp={stats.PlayerHealth}";
                return false;
            }

            return true;
        }

        bool CanHitPlayer(PlayerStats stats, string ctx, out string blockReason)
        {
            blockReason = "";

            if (stats == null)
            {
                blockReason = "stats-null";
                return false;
            }

            // The dev menu blocks hits only when dev access is also verified.
            if (DevModMenu.IsMenuOpen && DevModAccess.IsVerified)
            {
                blockReason = "dev-menu-open";
                return false;
            }

            string type = string.IsNullOrWhiteSpace(hazardType) ? "" : hazardType.Trim().ToLowerInvariant();
            if (DevModMenu.SgLaserImmunityActive && type == "laser")
            {
                blockReason = "dev-laser-immune";
                return false;
            }

            if (!stats.isAlive || stats.PlayerHealth <= 0)
            {
                blockReason = "player-dead";
                return false;
            }

            // When a StalkerManager exists, its phase rules decide alone and GameManager is not
            // consulted.
            var stalker = StalkerManager.Resolve();
            if (stalker != null)
            {
                if (!stalker.IsParkourHazardActive())
                {
                    blockReason = $"phase-deny:{stalker.ServerPhase} started={stalker.MatchEverStartedForHazards}";
                    return false;
                }

                // Grace after crossing the finish applies only during stage 2.
                if (stalker.IsStage2Active() && stalker.IsInFinishCrossGrace())
                {
                    blockReason = "finish-grace";
                    return false;
                }

                // Tile grace affects only hazards typed "tile" during stage 3.
                if (type == "tile" && stalker.IsStage3Active() &&
                    !stalker.AreTileHazardsActiveFor(StalkerTileStage.Stage3))
                {
                    blockReason = "tile-grace";
                    return false;
                }

                return true;
            }

            // Fallback with no StalkerManager: a hit needs a GameManager in stalker mode with an
            // active match.
            var gm = GameManager.instance;
            if (gm == null)
            {
                blockReason = "no-GameManager";
                return false;
            }

            if (!gm.IsStalkerGameModeActive())
            {
                blockReason = "not-sg-mode";
                return false;
            }

            if (!gm.MatchActive)
            {
                blockReason = "match-inactive";
                return false;
            }

            return true;
        }

        void TryHitPlayer(PlayerStats stats, bool force, string source)
        {
            // Spawn protection is cancelled before the gate, so even a blocked hit ends it.
            stats?.CancelSpawnProtectionForHazard();

            if (!CanHitPlayer(stats, "hit", out string blockReason))
            {
                Debug.LogWarning($"{LogTag} HIT blocked reason={blockReason} src={source} hazard={_instanceTag}");
                return;
            }

            int id = stats.GetInstanceID();
            if (!force)
            {
                // The first stay hit passes because no entry exists yet. Example: a hit at 10.00
                // stores 10.25, stays up to 10.24 return here, and 10.25 hits again. Forced hits
                // neither read nor update the deadline.
                if (_nextStayHitByPlayer.TryGetValue(id, out float ni) && Time.time < ni)
                {
                    return;
                }

                _nextStayHitByPlayer[id] = Time.time + StayHitIntervalSec;
            }

            // Unlike the lower-cased comparisons, the dispatched name keeps its original case.
            string hazard = string.IsNullOrWhiteSpace(hazardType) ? "laser" : hazardType.Trim();
            Debug.Log($"{LogTag} HIT dispatch type={hazard} src={source} hp={stats.PlayerHealth} hazard={_instanceTag}");

            var stalker = StalkerManager.Resolve();
            if (stalker == null)
            {
                Debug.LogError($"{LogTag} HIT FAIL StalkerManager=null — повесь StalkerGameLogic на сцену!");
                return;
            }

            // The source arrives as the log tag plus the path, for example "SG_TRIG_KILL:poll:"
            // followed by the zone name.
            stalker.OnLocalHazardHit(hazard, $"{LogTag}:{source}");
        }

        /// <summary>
        /// Used only to label blocked-poll log lines.
        /// </summary>
        string GetPhaseLabel()
        {
            var stalker = StalkerManager.Resolve();
            if (stalker != null)
            {
                return stalker.ServerPhase ?? "?";
            }

            var gm = GameManager.instance;
            if (gm == null)
            {
                return "no-gm";
            }

            if (gm.IsWarmup)
            {
                return "warmup";
            }

            return gm.MatchActive ? "match" : "idle";
        }

        void DbgThrottled(string key, string message)
        {
            if (!verboseLogs)
            {
                return;
            }

            float now = Time.time;
            if (_nextDbgAt.TryGetValue(key, out float next) && now < next)
            {
                return;
            }

            // The deadline is stored per key, so different keys never suppress each other.
            _nextDbgAt[key] = now + DbgThrottleSec;
            Debug.Log(message);
        }

        /// <summary>
        /// Unity calls this in the editor when the component is added or reset. It makes the
        /// object's own collider a trigger, defaults the type, and fills the explicit list.
        /// </summary>
        void Reset()
        {
            var col = GetComponent<Collider>();
            if (col != null)
            {
                col.isTrigger = true;
            }

            if (string.IsNullOrWhiteSpace(hazardType))
            {
                hazardType = "laser";
            }

            CollectChildColliders();
        }

        [ContextMenu("SG_TRIG_KILL/Collect Child Colliders")]
        public void CollectChildColliders()
        {
            // The object's own collider goes first, then children including inactive ones.
            // Duplicates are skipped.
            var list = new List<Collider>();
            var self = GetComponent<Collider>();
            if (self != null)
            {
                list.Add(self);
            }

            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !list.Contains(c))
                {
                    list.Add(c);
                }
            }

            // Overwrites any hand-set list and rebinds at once, so the zone set matches the new
            // array.
            hazardTriggers = list.ToArray();
            BindTriggerColliders();
            // _instanceTag is null when this runs in the editor before Awake, so the object name
            // is used instead.
            Debug.Log($"{LogTag} CollectChildColliders count={hazardTriggers.Length} on={_instanceTag ?? name}");
        }
    }
}
