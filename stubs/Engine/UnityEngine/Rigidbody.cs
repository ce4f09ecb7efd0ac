// Stand-in of the Unity engine: Rigidbody. The body holds its settings and velocities, AddForce
// changes the velocity as one physics step of the force would, and the physics step
// (PhysicsStep.cs) moves a non-kinematic body. position and rotation are the transform's.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public bool useGravity { get; set; } = true;

        public bool isKinematic { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public RigidbodyInterpolation interpolation { get; set; }

        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            float m = mass > 0f ? mass : 1f;
            // The velocity changes at once here, while Unity applies an added force during the
            // next physics step, so reading linearVelocity right after AddForce in Unity still
            // gives the old value.
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity += force / m * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / m;
                    break;
                default:
                    linearVelocity += force;
                    break;
            }
        }

        /// <summary>A sleeping body stands still.</summary>
        public void Sleep()
        {
            linearVelocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }
    }
}
