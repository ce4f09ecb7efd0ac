/*
 * Reports whether a direction runs against this object's forward axis.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class BulletLayerOneWayCollider : MonoBehaviour
    {
        public bool BlocksFromDirection(Vector3 direction)
        {
            // The small negative bound keeps perpendicular directions (dot 0) from counting.
            return Vector3.Dot(transform.forward, direction) < -0.001f;
        }
    }
}
