/*
 * Marks a box in this object's local space and draws it in the Scene view, along with spheres at
 * the probe positions of every LightProbeGroup beneath it. ExecuteAlways lets the drawing also run
 * in edit mode. The spacing, offset, count and fitting settings are inspector fields that nothing
 * in this class reads.
 */
using UnityEngine;

namespace TallaFen.TS.Rendering
{
    [ExecuteAlways]
    public class LightProbeVolume : MonoBehaviour
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = new Vector3(10f, 5f, 10f);

        [Min(0.25f)]
        public float probeSpacing = 0.9f;

        [Min(0f)]
        public float probeHeightOffset = 0.2f;

        [Min(0f)]
        public float probeBelowSurfaceOffset = 0.25f;

        [Min(1)]
        public int maxProbeCount = 2400;

        public bool addProbeRowBelowWalkableSurfaces = true;
        public bool autoFitToVisibleMeshes = true;

        public bool showProbeGizmos = true;

        [Min(0.01f)]
        public float probeGizmoRadius = 0.22f;

        /// <summary>
        /// Built fresh on every access from center and size, which are local coordinates.
        /// ContainsLocalPoint therefore expects a point already converted into this object's local
        /// space.
        /// </summary>
        public Bounds LocalBounds => new Bounds(center, size);

        public bool ContainsLocalPoint(Vector3 point)
        {
            return LocalBounds.Contains(point);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.2f, 0.9f, 1f, 0.8f);
            // With this matrix the wire box follows the object's position, rotation and scale.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(center, size);

            if (!showProbeGizmos)
            {
                // Resets the matrix before returning, so later gizmo drawing is not offset by this
                // transform.
                Gizmos.matrix = Matrix4x4.identity;
                return;
            }

            // The true argument includes inactive children, so their probes are drawn too.
            LightProbeGroup[] groups = GetComponentsInChildren<LightProbeGroup>(true);
            foreach (LightProbeGroup group in groups)
            {
                if (group == null)
                {
                    continue;
                }

                // Groups named with the LightProbes_Smart prefix get a warm color, and all other
                // groups get a cool one, so the two kinds can be told apart.
                Gizmos.color = group.gameObject.name.StartsWith("LightProbes_Smart")
                    ? new Color(1f, 0.72f, 0.18f, 0.9f)
                    : new Color(0.25f, 0.85f, 1f, 0.7f);
                // Probe positions are stored relative to their group, so each group's own matrix
                // places them correctly.
                Gizmos.matrix = group.transform.localToWorldMatrix;

                Vector3[] probePositions = group.probePositions;
                for (int i = 0; i < probePositions.Length; i++)
                {
                    Gizmos.DrawSphere(probePositions[i], probeGizmoRadius);
                }
            }

            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
