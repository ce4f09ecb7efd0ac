/*
 * Draws four nested wire spheres in the Scene view at fixed radii of 1.4, 2.3, 3.85 and 4.5 around
 * the object, as editor gizmos only. The faint set is drawn at all times. When the object is
 * selected, a stronger set and a solid center sphere are added, plus a short red upward line while
 * fewer than 4.5 seconds have passed since Start.
 */
using UnityEngine;

public class GrenadeDebugVisualizer : MonoBehaviour
{
    public float blastRadius = 2.5f;
    private float lifetime = 4.5f;
    private float radiusMax = 1.4f;
    private float radiusMid = 2.3f;
    private float radiusLow = 3.85f;
    private float radiusEdge = 4.5f;
    private float creationTime;

    void Start()
    {
        creationTime = Time.time;
    }

    void OnDrawGizmosSelected()
    {
        // Отображение в редакторе
        Gizmos.color = new Color(1f, 0, 0, 0.4f); // MAX
        Gizmos.DrawWireSphere(transform.position, radiusMax);

        Gizmos.color = new Color(1f, 0.6f, 0, 0.35f); // MID
        Gizmos.DrawWireSphere(transform.position, radiusMid);

        Gizmos.color = new Color(1f, 1f, 0, 0.3f); // LOW
        Gizmos.DrawWireSphere(transform.position, radiusLow);

        Gizmos.color = new Color(0f, 1f, 0, 0.25f); // EDGE
        Gizmos.DrawWireSphere(transform.position, radiusEdge);

        // Центр гранаты
        Gizmos.color = Color.yellow;
        Gizmos.DrawSphere(transform.position, 0.15f);

        // Оставшееся время
        if (lifetime - (Time.time - creationTime) > 0)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 0.3f);
        }
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 0, 0, 0.15f);
        Gizmos.DrawWireSphere(transform.position, radiusMax);

        Gizmos.color = new Color(1f, 0.6f, 0, 0.12f);
        Gizmos.DrawWireSphere(transform.position, radiusMid);

        Gizmos.color = new Color(1f, 1f, 0, 0.10f);
        Gizmos.DrawWireSphere(transform.position, radiusLow);

        Gizmos.color = new Color(0f, 1f, 0, 0.08f);
        Gizmos.DrawWireSphere(transform.position, radiusEdge);
    }
}
