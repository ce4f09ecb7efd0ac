/*
 * Describes an oriented box zone, type A or B, and answers spatial queries about it for bots.
 * IsInZone and EffectiveZoneSize define the box, and every point finder builds on them. The point
 * finders walk authored approach waypoints, place points just outside the box along a slot-derived
 * direction, or sample the NavMesh inside the box. NavMesh-based results are sampled positions and
 * can be rejected when they land inside or outside the box. Awake tags the object with PlantTag
 * and sets the wire colour, and the gizmo methods draw the box and its waypoint chain in the
 * editor.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace TallaFen.TS.Gameplay
{
    public class BombZone : MonoBehaviour
    {
        public enum ZoneType { A, B }

        /// <summary>
        /// Selects PlantTag and every colour the zone uses, both at runtime and in the editor.
        /// </summary>
        public ZoneType zoneType;

        [Tooltip("Полный размер бокса по X/Y/Z в локальных осях объекта.")]
        public Vector3 zoneSize = new Vector3(6f, 3f, 6f);

        [Tooltip("Если включено — zoneSize = localScale при изменении в Inspector.")]
        public bool useTransformScale = true;

        [Tooltip("Optional ordered waypoints (empty Transforms) from spawn/mid toward this site. Bots pick the nearest ahead point on the path; falls back to boundary nav if empty.")]
        [SerializeField] private Transform[] botApproachWaypoints;

        /// <summary>
        /// Values below 1.2 are raised to 1.2 in TryGetBotApproachWaypoint, so this radius can
        /// widen the reach distance but not shrink it below that floor.
        /// </summary>
        [SerializeField] private float botWaypointReachRadius = 2.4f;
        public bool showRuntimeBounds = true;

        public Color zoneColor = Color.red;

        private static readonly Color RedFill = new Color(0.9607843f, 0.64705884f, 0.3372549f, 0.9f);
        private static readonly Color BlueFill = new Color(0.57254905f, 0.72156864f, 1f, 0.90f);
        private static readonly Color RedWire = new Color(0.9607843f, 0.64705884f, 0.3372549f, 0.95f);
        private static readonly Color BlueWire = new Color(0.57254905f, 0.72156864f, 1f, 0.95f);
        
        /// <summary>
        /// One NavMeshPath shared by all BombZone instances and reused on every path query, so
        /// TryGetBoundaryNavPoint does not allocate a new path per candidate.
        /// </summary>
        private static NavMeshPath _boundaryPath;

        public string PlantTag => zoneType == ZoneType.A ? "PlantZoneA" : "PlantZoneB";

        /// <summary>
        /// An array whose entries are all null still counts as having waypoints here, and the
        /// approach methods then skip each null entry.
        /// </summary>
        public bool HasBotApproachWaypoints =>
            botApproachWaypoints != null && botApproachWaypoints.Length > 0;

        /// <summary>
        /// Returns the serialized array reference, so changes made by callers affect this zone.
        /// </summary>
        public Transform[] BotApproachWaypoints => botApproachWaypoints;

        public Vector3 EffectiveZoneSize
        {
            get
            {
                // Uses the scale when at least one component exceeds 0.01, so a zero or near-zero
                // scale falls back to zoneSize. Each axis is made absolute so that mirrored
                // objects still give positive extents.
                if (useTransformScale)
                {
                    Vector3 s = transform.localScale;
                    if (s.x > 0.01f || s.y > 0.01f || s.z > 0.01f)
                        return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                }

                return new Vector3(Mathf.Abs(zoneSize.x), Mathf.Abs(zoneSize.y), Mathf.Abs(zoneSize.z));
            }
        }

        public bool IsInZone(Vector3 worldPosition)
        {
            Vector3 half = EffectiveZoneSize * 0.5f;
            // Undoes only position and rotation, not scale; the box extents come from
            // EffectiveZoneSize. With size 6×3×6, a point at local (2.9, 1.4, -3) is inside,
            // because the bounds are inclusive.
            Vector3 local = Quaternion.Inverse(transform.rotation) * (worldPosition - transform.position);
            return Mathf.Abs(local.x) <= half.x
                   && Mathf.Abs(local.y) <= half.y
                   && Mathf.Abs(local.z) <= half.z;
        }

        public Vector3 Center => transform.position;

        /// <summary>
        /// Ordered approach waypoint along the design path (later points = closer to site).
        /// Starting at the slot's waypoint, returns the first one not yet reached or passed from <paramref name="fromWorld"/>.
        /// </summary>
        public bool TryGetBotApproachWaypoint(Vector3 fromWorld, int slot, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (!HasBotApproachWaypoints)
                return false;

            // The radius is squared so it can be compared with sqrMagnitude; with the default 2.4
            // this gives 5.76.
            float arriveSqr = Mathf.Max(1.2f, botWaypointReachRadius);
            arriveSqr *= arriveSqr;

            int n = botApproachWaypoints.Length;
            // The slot rotates the starting waypoint, and the modulo wrap then visits the earlier
            // waypoints after the last one. Example: with waypoints on the x axis at 0, 10 and 20
            // and a bot at x=8, waypoint 0 is skipped as passed, because 2 is less than 10 from
            // waypoint 1. Waypoint 1 is skipped as reached (4 ≤ 5.76), so waypoint 2 is returned.
            int startIndex = Mathf.Abs(slot) % n;

            // First waypoint not yet reached or passed (walk path toward site in authored order).
            for (int i = 0; i < n; i++)
            {
                int idx = (startIndex + i) % n;
                Transform wp = botApproachWaypoints[idx];
                if (wp == null)
                    continue;

                // Waypoints with no NavMesh within 8 units are ignored, and the returned point is
                // always the sampled position.
                if (!NavMesh.SamplePosition(wp.position, out NavMeshHit navHit, 8f, NavMesh.AllAreas))
                    continue;

                if ((fromWorld - navHit.position).sqrMagnitude <= arriveSqr)
                    continue;

                // Already past this waypoint: closer to the following one than this waypoint is.
                if (idx + 1 < n)
                {
                    // The "passed" test compares the bot against the next waypoint's raw position,
                    // not a sampled one. The last waypoint has no next, so it can only be skipped
                    // as reached.
                    Transform next = botApproachWaypoints[idx + 1];
                    if (next != null &&
                        (fromWorld - next.position).sqrMagnitude < (navHit.position - next.position).sqrMagnitude)
                        continue;
                }

                worldPoint = navHit.position;
                return true;
            }

            // Last waypoint fallback before boundary ring.
            Transform last = botApproachWaypoints[n - 1];
            if (last != null &&
                NavMesh.SamplePosition(last.position, out NavMeshHit lastHit, 8f, NavMesh.AllAreas))
            {
                worldPoint = lastHit.position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Point just outside the zone box along a slot direction (for path length scoring).
        /// Does not require NavMesh yet — caller may sample.
        /// </summary>
        public bool TryGetApproachPoint(int slot, float outward, out Vector3 worldPoint)
        {
            worldPoint = Center;
            Vector3 half = EffectiveZoneSize * 0.5f;
            // Successive slots differ by 61 degrees. Slot 0 points along local +Z, and with half
            // extents 3 it gives a point 3 + 0.35 units out when outward ≤ 0.35. No NavMesh check
            // is made, and the method always returns true.
            float angle = slot * 61f;
            Vector3 localDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            float edgeDist = BoundaryRadiusAlongDir(localDir, half);
            float dist = edgeDist + Mathf.Max(0.35f, outward);
            Vector3 localPoint = localDir * dist;
            worldPoint = Center + transform.rotation * localPoint;
            return true;
        }

        /// <summary>
        /// Distance from the box centre to the box side along a horizontal direction. The vertical
        /// part is dropped, and the shorter of the X and Z slab hits is taken. Example: at 61
        /// degrees the direction is about (0.875, 0, 0.485), giving 3.43 against 6.19 for half
        /// extents of 3, so 3.43 is returned. A purely vertical direction returns the larger half
        /// extent.
        /// </summary>
        private static float BoundaryRadiusAlongDir(Vector3 localDir, Vector3 half)
        {
            localDir.y = 0f;
            if (localDir.sqrMagnitude < 0.0001f)
                return Mathf.Max(half.x, half.z);
            localDir.Normalize();
            float tx = Mathf.Abs(localDir.x) > 0.001f ? half.x / Mathf.Abs(localDir.x) : float.MaxValue;
            float tz = Mathf.Abs(localDir.z) > 0.001f ? half.z / Mathf.Abs(localDir.z) : float.MaxValue;
            return Mathf.Min(tx, tz);
        }

        /// <summary>
        /// NavMesh point just outside the zone boundary, so the agent can stand as near as possible. Candidates are sorted by path length from <paramref name="fromWorld"/> so we do not route the long way around when a shorter wrap exists.
        /// </summary>
        public bool TryGetBoundaryNavPoint(Vector3 fromWorld, int slot, float outward, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 half = EffectiveZoneSize * 0.5f;
            // The twelve rounds always cover the same 12 directions 30 degrees apart, offset by
            // slot*61. The wheel only changes the order in which they are tried. That order
            // decides the early return, ties (the strict < keeps the first), and the pass-2 pick.
            int wheel = Mathf.Abs(slot) % 12;

            float bestPathCost = float.MaxValue;
            Vector3 bestPoint = Vector3.zero;
            bool found = false;

            _boundaryPath = _boundaryPath ?? new NavMeshPath();

            // --- PASS 1: Look for points just outside the boundary ---
            for (int round = 0; round < 12; round++)
            {
                int wi = (wheel + round) % 12;
                float angle = slot * 61f + wi * 30f;
                Vector3 localDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                float edgeDist = BoundaryRadiusAlongDir(localDir, half);
                float dist = edgeDist + Mathf.Max(0.5f, outward);
                Vector3 localPoint = localDir * dist;
                Vector3 world = Center + transform.rotation * localPoint;

                // A close 5-unit sample is tried first; if it misses, the sample is repeated from
                // 8 units higher with a 14-unit radius to catch floors above or below the box.
                if (!NavMesh.SamplePosition(world, out NavMeshHit navHit, 5f, NavMesh.AllAreas))
                {
                    world += Vector3.up * 8f;
                    if (!NavMesh.SamplePosition(world, out navHit, 14f, NavMesh.AllAreas))
                        continue;
                }

                if (IsInZone(navHit.position))
                    continue;

                // A fromWorld at the world origin is treated as "no origin", so the first usable
                // candidate is returned without any path scoring.
                if (fromWorld.sqrMagnitude < 0.01f)
                {
                    worldPoint = navHit.position;
                    return true;
                }

                if (!NavMesh.SamplePosition(fromWorld, out NavMeshHit fromHit, 8f, NavMesh.AllAreas))
                    continue;

                NavMeshPath path = _boundaryPath;
                if (!NavMesh.CalculatePath(fromHit.position, navHit.position, NavMesh.AllAreas, path) ||
                    path.corners == null || path.corners.Length < 2)
                    continue;

                // Partial paths are accepted, so their length is measured only to the closest
                // reachable point and can rank ahead of complete routes.
                if (path.status != NavMeshPathStatus.PathComplete && path.status != NavMeshPathStatus.PathPartial)
                    continue;

                float pathLen = 0f;
                // Path cost is the summed length of the corner-to-corner segments.
                for (int i = 1; i < path.corners.Length; i++)
                    pathLen += Vector3.Distance(path.corners[i - 1], path.corners[i]);

                // Avoids needless laps around very large perimeters of wide rooms.
                if (pathLen < bestPathCost)
                {
                    bestPathCost = pathLen;
                    bestPoint = navHit.position;
                    found = true;
                }
            }

            if (found)
            {
                worldPoint = bestPoint;
                return true;
            }

            // --- PASS 2: OBSTACLE-PROOF FALLBACK ---
            // If Pass 1 failed (because boxes ruin pathing to the boundary), just find ANY walkable spot around the room.
            for (int fallbackRound = 0; fallbackRound < 12; fallbackRound++)
            {
                int wi = (wheel + fallbackRound) % 12;
                float angle = slot * 61f + wi * 30f;
                Vector3 localDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                float edgeDist = BoundaryRadiusAlongDir(localDir, half);
                float dist = edgeDist + Mathf.Max(0.5f, outward);
                Vector3 localPoint = localDir * dist;
                Vector3 world = Center + transform.rotation * localPoint;

                // Uses a single 8-unit sample without the raised retry and without path checks,
                // accepting the first outside-the-box hit in wheel order.
                if (NavMesh.SamplePosition(world, out NavMeshHit fallbackHit, 8f, NavMesh.AllAreas))
                {
                    if (!IsInZone(fallbackHit.position))
                    {
                        worldPoint = fallbackHit.position;
                        return true; // Takes the first walkable spot found.
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When the first site is already occupied — stand outside the zone in a spread direction so defenders do not stack on the same cube center.
        /// </summary>
        public bool TryGetCoverPoint(int slot, out Vector3 worldPoint)
        {
            worldPoint = Center;
            Vector3 half = EffectiveZoneSize * 0.5f;
            // The +180 offset starts at local -Z for slot 0, and steps of 73 degrees spread later
            // slots. The point lies 2.8 units past the box side, it is not sampled on the NavMesh,
            // and the method always returns true.
            float angle = slot * 73f + 180f;
            Vector3 localDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            float edgeDist = BoundaryRadiusAlongDir(localDir, half);
            float dist = edgeDist + 2.8f;
            Vector3 localPoint = localDir * dist;
            worldPoint = Center + transform.rotation * localPoint;
            return true;
        }

        /// <summary>
        /// Random point on the NavMesh inside the zone bounds (for roaming bots, seeded per round).
        /// </summary>
        public bool TryGetRandomNavPoint(int seed, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 half = EffectiveZoneSize * 0.5f;
            int rounds = 28;
            // Each candidate is derived only from the seed, so the same seed gives the same point,
            // provided the NavMesh is unchanged.
            int startIndex = Mathf.Abs(seed) % rounds;
            for (int round = 0; round < rounds; round++)
            {
                int wi = (startIndex + round) % rounds;
                // n is split into base-997 digits that map to the range -1..1. For example, seed 5
                // first gives n=39600, so fx = 717/997*2-1 ≈ 0.44, fz ≈ -0.92, and fy = -1. For
                // small seeds the Y digit is 0, so candidates start at the low edge of the
                // shrunken band.
                int n = seed + wi * 7919;
                float fx = (Mathf.Abs(n % 997) / 997f) * 2f - 1f;
                float fz = (Mathf.Abs((n / 997) % 997) / 997f) * 2f - 1f;
                float fy = (Mathf.Abs((n / 997 / 997) % 97) / 97f) * 2f - 1f;
                // The candidate is shrunk to 82% of the horizontal half extents and 35% of the
                // vertical ones, so the NavMesh sample stays well inside the box and usually
                // passes IsInZone.
                var localPt = new Vector3(fx * half.x * 0.82f, fy * half.y * 0.35f, fz * half.z * 0.82f);
                Vector3 world = Center + transform.rotation * localPt;
                if (NavMesh.SamplePosition(world, out NavMeshHit navHit, 4f, NavMesh.AllAreas))
                {
                    if (IsInZone(navHit.position))
                    {
                        worldPoint = navHit.position;
                        return true;
                    }
                }
            }

            // A last try at the centre with a 10-unit radius; this still fails if the nearest
            // NavMesh lies outside the box.
            if (NavMesh.SamplePosition(Center, out NavMeshHit centerHit, 10f, NavMesh.AllAreas) &&
                IsInZone(centerHit.position))
            {
                worldPoint = centerHit.position;
                return true;
            }

            return false;
        }

        private void Awake()
        {
            // Both PlantZoneA and PlantZoneB must exist in the project's tag list, otherwise Unity
            // throws when this assignment runs.
            gameObject.tag = PlantTag;
            zoneColor = zoneType == ZoneType.A ? RedWire : BlueWire;
        }

        private void OnValidate()
        {
            // Overwrites any zoneColor set in the Inspector, so the colour always follows
            // zoneType.
            zoneColor = zoneType == ZoneType.A ? RedWire : BlueWire;
        }

        private void DrawZoneBounds()
        {
            Vector3 half = EffectiveZoneSize * 0.5f;
            Vector3 center = transform.position;
            Quaternion rot = transform.rotation;
            var corners = new Vector3[8];
            // Corners 0 to 3 form the -Z face and corners 4 to 7 the +Z face, in the same winding,
            // so edges pair i with (i+1)%4 inside each face and i with i+4 across the faces.
            corners[0] = rot * new Vector3(-half.x, -half.y, -half.z) + center;
            corners[1] = rot * new Vector3(half.x, -half.y, -half.z) + center;
            corners[2] = rot * new Vector3(half.x, half.y, -half.z) + center;
            corners[3] = rot * new Vector3(-half.x, half.y, -half.z) + center;
            corners[4] = rot * new Vector3(-half.x, -half.y, half.z) + center;
            corners[5] = rot * new Vector3(half.x, -half.y, half.z) + center;
            corners[6] = rot * new Vector3(half.x, half.y, half.z) + center;
            corners[7] = rot * new Vector3(-half.x, half.y, half.z) + center;

            Debug.DrawLine(corners[0], corners[1], zoneColor);
            Debug.DrawLine(corners[1], corners[2], zoneColor);
            Debug.DrawLine(corners[2], corners[3], zoneColor);
            Debug.DrawLine(corners[3], corners[0], zoneColor);
            Debug.DrawLine(corners[4], corners[5], zoneColor);
            Debug.DrawLine(corners[5], corners[6], zoneColor);
            Debug.DrawLine(corners[6], corners[7], zoneColor);
            Debug.DrawLine(corners[7], corners[4], zoneColor);
            Debug.DrawLine(corners[0], corners[4], zoneColor);
            Debug.DrawLine(corners[1], corners[5], zoneColor);
            Debug.DrawLine(corners[2], corners[6], zoneColor);
            Debug.DrawLine(corners[3], corners[7], zoneColor);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = zoneType == ZoneType.A ? RedFill : BlueFill;
            // Scaling by EffectiveZoneSize lets a unit cube at the origin show exactly the box
            // that IsInZone tests.
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, EffectiveZoneSize);
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = zoneType == ZoneType.A ? RedFill : BlueFill;
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, EffectiveZoneSize);
            Gizmos.DrawCube(Vector3.zero, Vector3.one);

            if (!HasBotApproachWaypoints)
                return;

            // The waypoints are world positions, so the box matrix must be cleared before drawing
            // them. The chain runs from the zone centre through each non-null waypoint in array
            // order and back to the centre.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = zoneType == ZoneType.A ? RedWire : BlueWire;
            Vector3 prev = transform.position;
            for (int i = 0; i < botApproachWaypoints.Length; i++)
            {
                Transform wp = botApproachWaypoints[i];
                if (wp == null)
                    continue;
                Gizmos.DrawSphere(wp.position, 0.28f);
                Gizmos.DrawLine(prev, wp.position);
                prev = wp.position;
            }

            Gizmos.DrawLine(prev, Center);
        }
    }
}
