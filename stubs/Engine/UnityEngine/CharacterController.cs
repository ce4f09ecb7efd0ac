// Stand-in of the Unity engine: CharacterController, an upright capsule collider. Move moves
// the transform by the motion with cheap collision handling: the horizontal part stops at (and
// slides along) steep surfaces found by sphere sweeps above the step offset; the vertical part
// lands on the ground below (stepping up at most stepOffset) or stops under a ceiling.
// isGrounded is true when the last Move touched or stood within skinWidth of ground below.
// The controller's own object and its children never block it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        CollidedSides = 1,
        Above = 2,
        CollidedAbove = 2,
        Below = 4,
        CollidedBelow = 4
    }

    public class CharacterController : Collider
    {
        private const float ContactGap = 0.001f;

        public float height { get; set; } = 2f;

        public float radius { get; set; } = 0.5f;

        public Vector3 center { get; set; } = Vector3.zero;

        public float slopeLimit { get; set; } = 45f;

        public float stepOffset { get; set; } = 0.3f;

        public float skinWidth { get; set; } = 0.08f;

        public bool detectCollisions { get; set; } = true;

        public Vector3 velocity { get; private set; }

        public bool isGrounded { get; private set; }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = CapsuleShape(transform, center, radius, height, 1);
            return true;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            Vector3 start = transform.position;
            TryGetShape(out PhysicsShape shape);
            float r = shape.Radius;
            Vector3 bottom = shape.P0.y <= shape.P1.y ? shape.P0 : shape.P1;
            Vector3 top = shape.P0.y <= shape.P1.y ? shape.P1 : shape.P0;
            float skin = Mathf.Max(0.001f, skinWidth);
            float walkableY = Mathf.Cos(Mathf.Clamp(slopeLimit, 0f, 90f) * Mathf.Deg2Rad) - 0.001f;
            Func<Collider, bool> skip = IsNotBlocking;
            CollisionFlags flags = CollisionFlags.None;
            Vector3 offset = Vector3.zero;

            // Horizontal: sweep spheres from the step height up to the head; slide along what stops them.
            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            for (int pass = 0; pass < 3 && horizontal.sqrMagnitude > 1e-12f; pass++)
            {
                float dist = horizontal.magnitude;
                Vector3 dir = horizontal / dist;
                if (!SweepSides(bottom + offset, top + offset, r, dir, dist + skin, walkableY, skip, out RaycastHit wall))
                {
                    offset += horizontal;
                    break;
                }
                flags |= CollisionFlags.Sides;
                float moved = Mathf.Max(0f, wall.distance - skin);
                offset += dir * moved;
                Vector3 rest = dir * (dist - moved);
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z);
                if (n.sqrMagnitude < 1e-8f)
                {
                    break;
                }
                n.Normalize();
                horizontal = rest - n * Vector3.Dot(rest, n);
                horizontal.y = 0f;
            }

            // Vertical.
            float dy = motion.y;
            if (dy <= 0f)
            {
                float lift = Mathf.Max(0f, stepOffset) + skin;
                Vector3 from = bottom + offset + Vector3.up * lift;
                float reach = lift - dy + skin;
                RaycastHit ground = default;
                bool found = false;
                foreach (RaycastHit h in Physics.Cast(from, Vector3.down, r, reach, Physics.AllLayers, QueryTriggerInteraction.Ignore, false, skip))
                {
                    if (h.normal.y > 0f)
                    {
                        ground = h;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    offset.y += lift - ground.distance + ContactGap;
                    flags |= CollisionFlags.Below;
                }
                else
                {
                    offset.y += dy;
                }
            }
            else
            {
                List<RaycastHit> ceiling = Physics.Cast(top + offset, Vector3.up, r, dy + skin, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore, false, skip);
                if (ceiling.Count > 0)
                {
                    offset.y += Mathf.Max(0f, ceiling[0].distance - skin);
                    flags |= CollisionFlags.Above;
                }
                else
                {
                    offset.y += dy;
                }
            }

            transform.position = start + offset;
            velocity = Time.deltaTime > 0f ? offset / Time.deltaTime : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        private bool SweepSides(Vector3 bottom, Vector3 top, float r, Vector3 dir, float distance, float walkableY,
            Func<Collider, bool> skip, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            float span = top.y - bottom.y;
            float low = Mathf.Min(Mathf.Max(0f, stepOffset), span);
            Vector3 first = bottom + Vector3.up * low;
            float length = span - low;
            int samples = r > 0.01f ? Mathf.Max(1, Mathf.CeilToInt(length / r)) : 1;
            for (int i = 0; i <= samples; i++)
            {
                Vector3 origin = first + Vector3.up * (length * i / samples);
                foreach (RaycastHit h in Physics.Cast(origin, dir, r, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore, false, skip))
                {
                    if (h.normal.y >= walkableY)
                    {
                        continue;
                    }
                    if (!any || h.distance < nearest.distance)
                    {
                        nearest = h;
                        any = true;
                    }
                    break;
                }
            }
            return any;
        }

        private bool IsNotBlocking(Collider c)
        {
            if (c == this || c.gameObject == gameObject || c.transform.IsChildOf(transform))
            {
                return true;
            }
            if (c is CharacterController other && !other.detectCollisions)
            {
                return true;
            }
            return Physics.GetIgnoreCollision(this, c) || Physics.GetIgnoreLayerCollision(gameObject.layer, c.gameObject.layer);
        }
    }
}
