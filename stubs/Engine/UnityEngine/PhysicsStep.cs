// Stand-in of the Unity engine: the physics step, run by the frame loop after each FixedUpdate.
// A non-kinematic Rigidbody takes gravity (when useGravity) into its velocity and its velocity
// into its position, its constraints' frozen position axes held (no rotation, bounce or friction).
// Its solid colliders are swept along the move by the shape queries, each as a capsule (a box as
// the capsule along its longest axis, its smallest half-size the radius); the body stops touching
// the first collider in its way, and OnCollisionEnter goes to both objects when the touch begins.
// A trigger collider that a character controller or a body's solid collider starts, keeps or
// stops overlapping sends OnTriggerEnter, OnTriggerStay or OnTriggerExit to both objects'
// MonoBehaviours (disabled ones too, as in the engine; no exit for a collider switched off).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        private const float ContactGap = 0.001f;

        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> overlapping = new HashSet<(Collider, Collider)>();

        internal static void Step(float deltaTime)
        {
            HashSet<(Collider, Collider)> touchingNow = new HashSet<(Collider, Collider)>();
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (!body.isKinematic && !Object.IsNull(body))
                {
                    Move(body, deltaTime, touchingNow);
                }
            }
            touching = touchingNow;

            List<Collider> all = Candidates(AllLayers, QueryTriggerInteraction.Collide).ToList();
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            foreach (Collider mover in all)
            {
                if (mover.isTrigger || !(mover is CharacterController) && mover.attachedRigidbody == null
                    || !AsCapsule(mover, out Vector3 a, out Vector3 b, out float r))
                {
                    continue;
                }
                foreach (Collider t in all)
                {
                    if (t.isTrigger && t.gameObject != mover.gameObject && (t.attachedRigidbody == null || t.attachedRigidbody != mover.attachedRigidbody)
                        && t.TryGetShape(out PhysicsShape shape) && PhysicsGeometry.SegmentDistance(shape, a, b) <= r)
                    {
                        now.Add((mover, t));
                    }
                }
            }
            foreach ((Collider, Collider) pair in now)
            {
                SendPair(pair, overlapping.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter", pair.Item2, pair.Item1);
            }
            foreach ((Collider, Collider) pair in overlapping.Where(p => !now.Contains(p)).ToList())
            {
                if (TakesPart(pair.Item1) && TakesPart(pair.Item2))
                {
                    SendPair(pair, "OnTriggerExit", pair.Item2, pair.Item1);
                }
            }
            overlapping = now;
        }

        private static void Move(Rigidbody body, float dt, HashSet<(Collider, Collider)> touchingNow)
        {
            Vector3 v = body.linearVelocity + (body.useGravity ? gravity * dt : Vector3.zero);
            RigidbodyConstraints frozen = body.constraints;
            v = new Vector3((frozen & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : v.x,
                (frozen & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : v.y, (frozen & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : v.z);
            body.linearVelocity = v;
            float distance = v.magnitude * dt;
            if (distance < 1e-6f)
            {
                return;
            }
            Vector3 dir = v.normalized;
            RaycastHit first = default;
            Collider mine = null;
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != body || !AsCapsule(c, out Vector3 a, out Vector3 b, out float r))
                {
                    continue;
                }
                foreach (Vector3 from in new[] { a, b })
                {
                    List<RaycastHit> hits = Cast(from, dir, r, distance + ContactGap, AllLayers, QueryTriggerInteraction.Ignore, false, o => Passes(c, o, body));
                    if (hits.Count > 0 && (mine == null || hits[0].distance < first.distance))
                    {
                        first = hits[0];
                        mine = c;
                    }
                }
            }
            if (mine == null)
            {
                body.position += dir * distance;
                return;
            }
            body.position += dir * Mathf.Max(0f, first.distance - ContactGap);
            body.linearVelocity = Vector3.zero;
            Collider other = first.collider;
            touchingNow.Add((mine, other));
            if (!touching.Contains((mine, other)))
            {
                Rigidbody otherBody = other.attachedRigidbody;
                Vector3 relative = v - (otherBody != null ? otherBody.linearVelocity : Vector3.zero);
                ContactPoint[] contacts = { new ContactPoint { point = first.point } };
                SendPair((mine, other), "OnCollisionEnter", new Collision { collider = other, relativeVelocity = relative, Contacts = contacts },
                    new Collision { collider = mine, relativeVelocity = relative, Contacts = contacts });
            }
        }

        /// <summary>True for a collider that the body's collider passes through: its own, one ignored by the rules, a controller that detects none.</summary>
        private static bool Passes(Collider c, Collider other, Rigidbody body) =>
            other == c || other.attachedRigidbody == body || other is CharacterController cc && !cc.detectCollisions
            || GetIgnoreCollision(c, other) || GetIgnoreLayerCollision(c.gameObject.layer, other.gameObject.layer);

        /// <summary>The collider as a capsule from a to b (a sphere when they meet).</summary>
        private static bool AsCapsule(Collider c, out Vector3 a, out Vector3 b, out float r)
        {
            a = b = Vector3.zero;
            r = 0f;
            if (!c.TryGetShape(out PhysicsShape s))
            {
                return false;
            }
            if (!s.IsBox)
            {
                (a, b, r) = (s.P0, s.P1, s.Radius);
                return true;
            }
            Vector3 h = s.HalfExtents;
            int longest = h.x >= h.y && h.x >= h.z ? 0 : h.y >= h.z ? 1 : 2;
            r = Mathf.Min(h.x, Mathf.Min(h.y, h.z));
            Vector3 half = Vector3.zero;
            half[longest] = h[longest] - r;
            a = s.Center - s.Rotation * half;
            b = s.Center + s.Rotation * half;
            return true;
        }

        private static bool TakesPart(Collider c) => !Object.IsNull(c) && c.enabled && c.gameObject.activeInHierarchy;

        /// <summary>The message to the first collider's object (and its body's) with the first argument, then to the second's.</summary>
        private static void SendPair((Collider, Collider) pair, string message, object toFirst, object toSecond)
        {
            Send(pair.Item1, message, toFirst);
            Send(pair.Item2, message, toSecond);
        }

        private static void Send(Collider c, string message, object arg)
        {
            if (Object.IsNull(c) || c.gameObject == null)
            {
                return;
            }
            Rigidbody body = c.attachedRigidbody;
            foreach (GameObject go in body == null || body.gameObject == c.gameObject ? new[] { c.gameObject } : new[] { c.gameObject, body.gameObject })
            {
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                {
                    EngineLoop.InvokeMessage(mb, message, arg);
                }
            }
        }
    }
}
