// Stand-in of the Unity engine: RaycastHit, the result of a physics query.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider HitCollider;

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider => HitCollider;

        public Transform transform => HitCollider != null ? HitCollider.transform : null;

        public Rigidbody rigidbody => HitCollider != null ? HitCollider.attachedRigidbody : null;
    }
}
