// Stand-in of the Unity engine: Collider and its shapes (BoxCollider, SphereCollider,
// CapsuleCollider, MeshCollider, TerrainCollider), Collision and ContactPoint. Each shape gives the physics
// queries its world-space form from the transform's position, rotation and scale; a mesh
// collider counts as the box of its mesh's bounds, a terrain collider has no shape here.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>
        /// Enabled and the object's active state are ignored here, so a disabled collider still
        /// reports its shape's box; Unity gives an empty box for a disabled collider or an inactive
        /// object.
        /// </summary>
        public Bounds bounds => TryGetShape(out PhysicsShape shape) ? shape.WorldBounds() : new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) =>
            TryGetShape(out PhysicsShape shape) ? PhysicsGeometry.ClosestPoint(shape, position) : position;

        /// <summary>A ray against this collider alone (its enabled state and layer do not matter).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 dir = ray.direction;
            if (dir.sqrMagnitude < 1e-16f || !TryGetShape(out PhysicsShape shape) || PhysicsGeometry.Distance(shape, ray.origin) <= 0f)
            {
                return false;
            }
            dir.Normalize();
            if (!PhysicsGeometry.Cast(shape, ray.origin, dir, 0f, out float t, out Vector3 normal) || t > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { HitCollider = this, point = ray.origin + dir * t, normal = normal, distance = t };
            return true;
        }

        internal virtual bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        internal static PhysicsShape BoxShape(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 half = Vector3.Scale(AbsScale(t), new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z))) * 0.5f;
            return PhysicsShape.Box(t.TransformPoint(center), t.rotation, half);
        }

        internal static PhysicsShape CapsuleShape(Transform t, Vector3 center, float radius, float height, int direction)
        {
            direction = Mathf.Clamp(direction, 0, 2);
            Vector3 scale = AbsScale(t);
            float r = Mathf.Abs(radius) * Mathf.Max(scale[(direction + 1) % 3], scale[(direction + 2) % 3]);
            float half = Mathf.Max(0f, Mathf.Abs(height) * scale[direction] * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 worldAxis = t.rotation * axis;
            Vector3 c = t.TransformPoint(center);
            return PhysicsShape.Capsule(c - worldAxis * half, c + worldAxis * half, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = BoxShape(transform, center, size);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Vector3 scale = AbsScale(transform);
            Vector3 c = transform.TransformPoint(center);
            shape = PhysicsShape.Capsule(c, c, Mathf.Abs(radius) * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = CapsuleShape(transform, center, radius, height, direction);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// This flag has no effect on the shape here; in Unity a convex mesh collider takes the
        /// mesh's convex hull and a non-convex one uses its triangles.
        /// </summary>
        public bool convex { get; set; }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            if (sharedMesh == null)
            {
                shape = default;
                return false;
            }
            Bounds b = sharedMesh.bounds;
            shape = BoxShape(transform, b.center, b.size);
            return true;
        }
    }

    public class TerrainCollider : Collider
    {
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = new ContactPoint[0];

        public Collider collider { get; internal set; }

        public Vector3 relativeVelocity { get; internal set; }

        public int contactCount => Contacts.Length;

        public ContactPoint GetContact(int index) => Contacts[index];
    }
}
