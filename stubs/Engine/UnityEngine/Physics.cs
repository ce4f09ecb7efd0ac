// Stand-in of the Unity engine: Physics. The queries (Raycast, RaycastAll, RaycastNonAlloc,
// SphereCast, SphereCastAll, SphereCastNonAlloc, OverlapSphereNonAlloc, OverlapCapsule) test
// for real against the shapes of the active, enabled colliders in the world (box, sphere,
// capsule, character controller; a mesh collider counts as the box of its mesh's bounds),
// honouring the layer mask and triggers. The settings are held; the ignore rules are recorded and
// read by CharacterController.Move and the physics step (PhysicsStep.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        private static readonly int[] ignoredLayers = new int[32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool autoSyncTransforms { get; set; }

        public static bool queriesHitTriggers { get; set; } = true;

        public static int defaultSolverIterations { get; set; } = 6;

        public static int defaultSolverVelocityIterations { get; set; } = 1;

        public static float sleepThreshold { get; set; } = 0.005f;

        /// <summary>
        /// The body is empty in this stub, unlike Unity, where this call pushes Transform changes
        /// to the physics scene before the next query.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        // ---- ignore rules ----

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            (int, int) key = PairKey(collider1, collider2);
            if (ignore)
            {
                ignoredPairs.Add(key);
            }
            else
            {
                ignoredPairs.Remove(key);
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && ignoredPairs.Contains(PairKey(collider1, collider2));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
            {
                return;
            }
            if (ignore)
            {
                ignoredLayers[layer1] |= 1 << layer2;
                ignoredLayers[layer2] |= 1 << layer1;
            }
            else
            {
                ignoredLayers[layer1] &= ~(1 << layer2);
                ignoredLayers[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            layer1 >= 0 && layer1 <= 31 && layer2 >= 0 && layer2 <= 31 && (ignoredLayers[layer1] & (1 << layer2)) != 0;

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // ---- Raycast ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>
        /// This stub sorts the hits nearest first, while Unity documents the order of RaycastAll
        /// results as undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // ---- SphereCast ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- Overlap ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null)
            {
                return 0;
            }
            List<Collider> found = Overlap(position, position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        // ---- the queries ----

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || c.gameObject == null)
                {
                    continue;
                }
                int layer = c.gameObject.layer;
                if (layer < 0 || layer > 31 || (layerMask & (1 << layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && !hitTriggers)
                {
                    continue;
                }
                yield return c;
            }
        }

        /// <summary>Sweeps a sphere of the given radius (0: a ray); hits sorted nearest first. Colliders that the
        /// start overlaps are left out unless includeInitialOverlaps (then distance 0, point zero, as in the engine).</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction, bool includeInitialOverlaps, Func<Collider, bool> skip = null)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-8f || float.IsNaN(len) || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (skip != null && skip(c))
                {
                    continue;
                }
                if (!c.TryGetShape(out PhysicsShape shape))
                {
                    continue;
                }
                if (PhysicsGeometry.Distance(shape, origin) <= radius)
                {
                    if (includeInitialOverlaps && radius > 0f)
                    {
                        hits.Add(new RaycastHit { HitCollider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                    }
                    continue;
                }
                if (PhysicsGeometry.Cast(shape, origin, dir, radius, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    Vector3 center = origin + dir * t;
                    hits.Add(new RaycastHit { HitCollider = c, point = center - normal * radius, normal = normal, distance = t });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static List<Collider> Overlap(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.TryGetShape(out PhysicsShape shape) && PhysicsGeometry.SegmentDistance(shape, point0, point1) <= radius)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }
    }

    /// <summary>A collider's shape in world space: an oriented box, or a capsule (a sphere when P0 == P1).</summary>
    internal struct PhysicsShape
    {
        public bool IsBox;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 HalfExtents;
        public Vector3 P0;
        public Vector3 P1;
        public float Radius;

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 halfExtents) =>
            new PhysicsShape { IsBox = true, Center = center, Rotation = rotation, HalfExtents = halfExtents };

        public static PhysicsShape Capsule(Vector3 p0, Vector3 p1, float radius) =>
            new PhysicsShape { P0 = p0, P1 = p1, Radius = radius, Center = (p0 + p1) * 0.5f, Rotation = Quaternion.identity };

        public Bounds WorldBounds()
        {
            if (IsBox)
            {
                Vector3 ax = Rotation * new Vector3(HalfExtents.x, 0f, 0f);
                Vector3 ay = Rotation * new Vector3(0f, HalfExtents.y, 0f);
                Vector3 az = Rotation * new Vector3(0f, 0f, HalfExtents.z);
                Vector3 ext = new Vector3(
                    Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                    Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(Center, ext * 2f);
            }
            Bounds b = new Bounds(P0, Vector3.zero);
            b.Encapsulate(P1);
            b.Expand(Radius * 2f);
            return b;
        }
    }

    /// <summary>Distance and sweep tests against PhysicsShape.</summary>
    internal static class PhysicsGeometry
    {
        private const float Epsilon = 1e-7f;

        public static Vector3 ClosestPoint(in PhysicsShape s, Vector3 p)
        {
            if (s.IsBox)
            {
                Vector3 local = Quaternion.Inverse(s.Rotation) * (p - s.Center);
                Vector3 clamped = ClampToBox(local, s.HalfExtents);
                return s.Center + s.Rotation * clamped;
            }
            Vector3 q = ClosestOnSegment(s.P0, s.P1, p);
            Vector3 d = p - q;
            float m = d.magnitude;
            return m <= s.Radius ? p : q + d * (s.Radius / m);
        }

        public static float Distance(in PhysicsShape s, Vector3 p) => (p - ClosestPoint(s, p)).magnitude;

        /// <summary>Smallest distance from the segment a-b to the shape (0 when they touch).</summary>
        public static float SegmentDistance(in PhysicsShape s, Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-12f)
            {
                return Distance(s, a);
            }
            // The distance to a convex shape is convex along a line: a ternary search finds its minimum.
            float lo = 0f;
            float hi = 1f;
            for (int i = 0; i < 48; i++)
            {
                float m1 = lo + (hi - lo) / 3f;
                float m2 = hi - (hi - lo) / 3f;
                if (Distance(s, Vector3.Lerp(a, b, m1)) <= Distance(s, Vector3.Lerp(a, b, m2)))
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }
            return Mathf.Min(Distance(s, Vector3.Lerp(a, b, (lo + hi) * 0.5f)), Mathf.Min(Distance(s, a), Distance(s, b)));
        }

        /// <summary>Where a sphere of radius inflate (0: a point) moving from origin along dir (unit) first touches
        /// the shape; false when it never does or already touches it at the start. normal is the surface normal.</summary>
        public static bool Cast(in PhysicsShape s, Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            if (s.IsBox)
            {
                Quaternion inv = Quaternion.Inverse(s.Rotation);
                Vector3 o = inv * (origin - s.Center);
                Vector3 d = inv * dir;
                if (!CastBoxLocal(o, d, s.HalfExtents, inflate, out t, out Vector3 localNormal))
                {
                    normal = Vector3.zero;
                    return false;
                }
                normal = s.Rotation * localNormal;
                return true;
            }
            return CastCapsule(origin, dir, s.P0, s.P1, s.Radius + inflate, out t, out normal);
        }

        private static bool CastBoxLocal(Vector3 o, Vector3 d, Vector3 h, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if ((o - ClampToBox(o, h)).magnitude <= r)
            {
                return false;
            }
            if (r <= 0f)
            {
                return CastSlab(o, d, h, out t, out normal);
            }
            // The box grown by r is the union of three boxes (grown along one axis each) and twelve edge capsules.
            bool any = false;
            float best = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 grown = h;
                grown[axis] += r;
                if (CastSlab(o, d, grown, out float ti, out _) && ti < best)
                {
                    best = ti;
                    any = true;
                }
            }
            for (int axis = 0; axis < 3; axis++)
            {
                int a1 = (axis + 1) % 3;
                int a2 = (axis + 2) % 3;
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 p0 = Vector3.zero;
                    p0[a1] = (corner & 1) == 0 ? -h[a1] : h[a1];
                    p0[a2] = (corner & 2) == 0 ? -h[a2] : h[a2];
                    Vector3 p1 = p0;
                    p0[axis] = -h[axis];
                    p1[axis] = h[axis];
                    if (CastCapsule(o, d, p0, p1, r, out float ti, out _) && ti < best)
                    {
                        best = ti;
                        any = true;
                    }
                }
            }
            if (!any)
            {
                return false;
            }
            t = best;
            Vector3 c = o + d * t;
            Vector3 n = c - ClampToBox(c, h);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
            return true;
        }

        private static bool CastSlab(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int hitAxis = -1;
            float hitSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < Epsilon)
                {
                    if (Mathf.Abs(o[i]) > h[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    hitAxis = i;
                    hitSign = d[i] > 0f ? -1f : 1f;
                }
                if (t2 < tMax)
                {
                    tMax = t2;
                }
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (hitAxis < 0 || tMin < 0f)
            {
                return false;
            }
            t = tMin;
            Vector3 n = Vector3.zero;
            n[hitAxis] = hitSign;
            normal = n;
            return true;
        }

        private static bool CastCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if ((o - ClosestOnSegment(a, b, o)).magnitude <= r)
            {
                return false;
            }
            float best = float.MaxValue;
            bool any = false;
            Vector3 ba = b - a;
            Vector3 oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > Epsilon)
            {
                float bard = Vector3.Dot(ba, d);
                float baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(d, oa);
                float oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                if (qa > Epsilon)
                {
                    float qb = baba * rdoa - baoa * bard;
                    float qc = baba * oaoa - baoa * baoa - r * r * baba;
                    float h = qb * qb - qa * qc;
                    if (h >= 0f)
                    {
                        float tc = (-qb - Mathf.Sqrt(h)) / qa;
                        float y = baoa + tc * bard;
                        if (tc >= 0f && y > 0f && y < baba)
                        {
                            best = tc;
                            any = true;
                        }
                    }
                }
            }
            if (CastSphere(o, d, a, r, out float ta) && ta < best)
            {
                best = ta;
                any = true;
            }
            if (baba > Epsilon && CastSphere(o, d, b, r, out float tb) && tb < best)
            {
                best = tb;
                any = true;
            }
            if (!any)
            {
                return false;
            }
            t = best;
            Vector3 p = o + d * t;
            Vector3 n = p - ClosestOnSegment(a, b, p);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
            return true;
        }

        private static bool CastSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            float h = b * b - cc;
            if (h < 0f)
            {
                return false;
            }
            t = -b - Mathf.Sqrt(h);
            return t >= 0f;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f)
            {
                return a;
            }
            float k = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * k;
        }

        private static Vector3 ClampToBox(Vector3 p, Vector3 h) =>
            new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
    }
}
