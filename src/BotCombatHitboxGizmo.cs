/*
 * Draws editor gizmos for bot characters while the static Enabled flag is on. Outside play mode it
 * draws only on objects with a ClientBotController or ones flagged as bot entities. It outlines
 * each enabled child combat hitbox in red. It then draws the CharacterController in green: a ring
 * at its lower hemisphere, its capsule, and a short upward line. DrawColliderWire handles capsule,
 * sphere and box shapes and uses world bounds for any other collider.
 */
using UnityEngine;

using TallaFen.TS.Player;

/// <summary>
/// Зелёный круг проходимости CharacterController (низ кольца у пола).
/// Красным — боевые хитбоксы бота. Enabled по умолчанию выключен.
/// </summary>
[DisallowMultipleComponent]
public class BotCombatHitboxGizmo : MonoBehaviour
{
    /// <summary>
    /// Static, so one switch controls every instance; it defaults to false.
    /// </summary>
    public static bool Enabled;

    [Tooltip("Зелёный круг — радиус CharacterController (проходимость по NavMesh).")]
    public bool drawNavFootprint = true;

    private static bool IsCombatHitbox(Collider col)
    {
        // The CharacterController is a collider too, but it is drawn separately in green, so it is
        // excluded here.
        if (col == null || col is CharacterController || !col.enabled)
            return false;
        return col.CompareTag("PlayerHitbox")
            || col.CompareTag("PlayerSplashHitbox")
            || col.GetComponent<PlayerBodyPartMultiplier>() != null;
    }

    private void OnDrawGizmos()
    {
        if (!Enabled)
            return;

        // In play mode every instance draws once Enabled is set.
        if (!Application.isPlaying
            && GetComponent<ClientBotController>() == null
            && !ClientBotController.IsBotEntity(gameObject))
            return;

        Gizmos.color = Color.red;
        // Inactive children are included in the search, but IsCombatHitbox still skips disabled
        // colliders.
        foreach (Collider col in GetComponentsInChildren<Collider>(true))
        {
            if (!IsCombatHitbox(col))
                continue;
            DrawColliderWire(col, Color.red);
        }

        if (!drawNavFootprint)
            return;

        CharacterController cc = GetComponent<CharacterController>();
        if (cc == null)
            return;

        Vector3 center = transform.TransformPoint(cc.center);
        float radius = cc.radius;
        // This is the height of the lower hemisphere's center. For example, height 2, radius 0.5
        // and center y 1 give 1 - (1 - 0.5) = 0.5.
        float floorY = center.y - (cc.height * 0.5f - radius);
        Gizmos.color = new Color(0f, 1f, 0.2f, 0.95f);
        DrawFootprintCircle(new Vector3(center.x, floorY, center.z), radius);
        // Direction 1 draws the capsule along the object's up axis.
        DrawWireCapsuleWorld(center, radius, cc.height, 1, transform);
        Gizmos.color = new Color(0f, 1f, 0.2f, 0.35f);
        Gizmos.DrawLine(center, center + Vector3.up * 0.6f);
    }

    private static void DrawFootprintCircle(Vector3 center, float radius)
    {
        const int segments = 24;
        Vector3 prev = center + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            // The loop runs to i = segments, so the last angle is 2π and closes the ring at its
            // starting point.
            float a = (i * Mathf.PI * 2f) / segments;
            Vector3 p = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            Gizmos.DrawLine(prev, p);
            prev = p;
        }
    }

    public static void DrawColliderWire(Collider col, Color color)
    {
        if (col == null)
            return;

        Gizmos.color = color;

        if (col is CapsuleCollider cap)
        {
            Transform t = cap.transform;
            Vector3 worldCenter = t.TransformPoint(cap.center);
            DrawWireCapsuleWorld(worldCenter, cap.radius, cap.height, cap.direction, t);
            return;
        }

        if (col is SphereCollider sph)
        {
            Transform t = sph.transform;
            Vector3 c = t.TransformPoint(sph.center);
            // The radius is scaled by the largest absolute axis of the world scale, so it stays
            // positive under mirrored scales.
            float r = sph.radius * MaxAbsScale(t.lossyScale);
            Gizmos.DrawWireSphere(c, r);
            return;
        }

        if (col is BoxCollider box)
        {
            Transform t = box.transform;
            // Drawing in the collider's local matrix applies its rotation and scale. The matrix is
            // restored afterwards so later gizmo calls are not transformed.
            Gizmos.matrix = t.localToWorldMatrix;
            Gizmos.DrawWireCube(box.center, box.size);
            Gizmos.matrix = Matrix4x4.identity;
            return;
        }

        // For other collider types only the world-space axis-aligned bounds are drawn.
        Bounds b = col.bounds;
        Gizmos.DrawWireCube(b.center, b.size);
    }

    private static float MaxAbsScale(Vector3 s)
    {
        return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
    }

    /// <param name="worldCenter">Уже мировой центр капсулы (TransformPoint(localCenter)).</param>
    private static void DrawWireCapsuleWorld(Vector3 worldCenter, float radius, float height, int direction, Transform t)
    {
        // 0 is X and 2 is Z; any other value, including 1, uses the up axis.
        Vector3 axisLocal = direction == 0 ? t.right : direction == 2 ? t.forward : t.up;
        Vector3 axisW = axisLocal;
        axisW.Normalize();
        // Distance from the center to each hemisphere center. It is clamped at 0 when the height
        // is below the diameter, so the capsule collapses to one sphere.
        float halfY = Mathf.Max(0f, height * 0.5f - radius);

        Vector3 p1 = worldCenter + axisW * halfY;
        Vector3 p2 = worldCenter - axisW * halfY;

        Gizmos.DrawWireSphere(p1, radius);
        Gizmos.DrawWireSphere(p2, radius);

        // The cross product with up is near zero when the axis is vertical, so forward is used to
        // get a perpendicular direction.
        Vector3 side = Vector3.Cross(axisW, Vector3.up);
        if (side.sqrMagnitude < 1e-3f)
            side = Vector3.Cross(axisW, Vector3.forward);
        side.Normalize();
        Vector3 up = Vector3.Cross(axisW, side).normalized;

        const int segs = 12;
        // Each of 12 steps draws a side line along the capsule and one arc segment of the ring at
        // each end.
        for (int i = 0; i < segs; i++)
        {
            float ang0 = (i * Mathf.PI * 2f) / segs;
            float ang1 = ((i + 1) * Mathf.PI * 2f) / segs;
            Vector3 r0 = side * Mathf.Cos(ang0) + up * Mathf.Sin(ang0);
            Gizmos.DrawLine(p1 + r0 * radius, p2 + r0 * radius);
            Vector3 r1 = side * Mathf.Cos(ang1) + up * Mathf.Sin(ang1);
            Gizmos.DrawLine(p1 + r0 * radius, p1 + r1 * radius);
            Gizmos.DrawLine(p2 + r0 * radius, p2 + r1 * radius);
        }
    }
}
