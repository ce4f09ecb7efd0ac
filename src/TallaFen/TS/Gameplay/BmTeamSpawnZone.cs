/*
 * Defines a team spawn box whose size comes from zoneSize, never from transform scale, and can be
 * copied from a BoxCollider on validation. The class also runs in edit mode, so Awake tunes ground
 * snapping only in play mode. The gizmo methods draw a translucent box in the team colour, more
 * opaque when selected.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    [ExecuteAlways]
    public class BmTeamSpawnZone : BmZoneVolume
    {
        public enum SpawnTeam
        {
            Red,
            Blue,
        }

        public SpawnTeam team = SpawnTeam.Red;

        [Tooltip("zoneSize из BoxCollider.size (scale объекта = 1,1,1). Не из transform.localScale.")]
        public bool syncSizeFromBoxCollider = true;

        private static readonly Color RedFill = new Color(0.76862746f, 0.6156863f, 0.39607844f, 0.42f);
        private static readonly Color BlueFill = new Color(0.57254905f, 0.72156864f, 1f, 0.42f);

        public string TeamKey => team == SpawnTeam.Red ? "red" : "blue";

        private void Reset()
        {
            useTransformScale = false;
            zoneSize = new Vector3(6f, 2.5f, 6f);
        }

        private void Awake()
        {
            useTransformScale = false;
            if (!Application.isPlaying)
                return;
            raycastSnapToGround = true;
            // A mask of 0 hits no layers, so it is widened to every layer. Raycast distances below
            // 8 are raised to 16: 5 becomes 16, while 10 is kept.
            if (groundMask.value == 0) groundMask = ~0;
            if (raycastDownDistance < 8f) raycastDownDistance = 16f;
        }

        private void OnValidate()
        {
            useTransformScale = false;
            if (!syncSizeFromBoxCollider)
                return;
            var col = GetComponent<BoxCollider>();
            if (col == null)
                return;
            // Absolute values keep a mirrored collider from giving a negative zone, e.g. size (-4,
            // 2, 6) becomes (4, 2, 6).
            zoneSize = new Vector3(
                Mathf.Abs(col.size.x),
                Mathf.Abs(col.size.y),
                Mathf.Abs(col.size.z));
        }

        private Color TeamFill => team == SpawnTeam.Red ? RedFill : BlueFill;

        private void DrawSpawnZoneGizmo(bool selected)
        {
            var c = TeamFill;
            if (selected)
                c.a = Mathf.Min(0.58f, c.a + 0.12f);
            Gizmos.color = c;
            // Scaling a unit cube by EffectiveZoneSize draws the box at zone size. The matrix is
            // reset afterwards so later gizmos are not transformed.
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, EffectiveZoneSize);
            Gizmos.DrawCube(Vector3.zero, Vector3.one);
            Gizmos.matrix = Matrix4x4.identity;
        }

        private void OnDrawGizmos()
        {
            DrawSpawnZoneGizmo(false);
        }

        private void OnDrawGizmosSelected()
        {
            DrawSpawnZoneGizmo(true);
        }
    }
}
