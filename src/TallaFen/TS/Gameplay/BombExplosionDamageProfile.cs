/*
 * Maps distance from a blast origin to damage and UI ratios using an ordered list of radius
 * phases. The discrete lookup picks the first phase whose radius covers the distance. The
 * interpolated path blends damage linearly between neighbouring phase radii and drops to zero at
 * the largest radius. The ratio methods build on that interpolated value and on the largest damage
 * and radius.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Урон bm_c4 по дистанции: фазы по возрастанию <see cref="BombDamagePhase.maxRadius"/>.
    /// Попадание: первая фаза с maxRadius >= дистанции. Вне последней фазы — 0.
    /// </summary>
    public class BombExplosionDamageProfile : MonoBehaviour
    {
        [Tooltip("Фазы по возрастанию maxRadius. Игрок попадает в первую фазу, чей maxRadius >= дистанции.")]
        public BombDamagePhase[] phases =
        {
            new BombDamagePhase { maxRadius = 2.5f, damage = 500, knockbackForce = 42f },
            new BombDamagePhase { maxRadius = 5f, damage = 140, knockbackForce = 28f },
            new BombDamagePhase { maxRadius = 7.5f, damage = 75, knockbackForce = 18f },
            new BombDamagePhase { maxRadius = 10f, damage = 38, knockbackForce = 10f },
            new BombDamagePhase { maxRadius = 14f, damage = 12, knockbackForce = 4f },
        };

        [Tooltip("Смещение центра взрыва от transform (обычно 0).")]
        public Vector3 explosionOriginOffset;

        /// <summary>
        /// With a fallback transform, the offset is rotated into that transform's frame. Without
        /// one, it is added to this object's position unrotated.
        /// </summary>
        public Vector3 GetExplosionOrigin(Transform fallback)
        {
            if (fallback != null)
                return fallback.position + fallback.rotation * explosionOriginOffset;
            return transform.position + explosionOriginOffset;
        }

        /// <summary>Фаза по дистанции; false — вне всех фаз (без урона).</summary>
        public bool TryGetPhaseForDistance(float distance, out BombDamagePhase phase)
        {
            phase = default;
            if (phases == null || phases.Length == 0)
                return false;
            // Negative distances count as 0. The scan follows array order, so with the defaults
            // distance 6 lands in the 7.5 phase (75 damage) and anything beyond 14 returns false.
            var d = Mathf.Max(0f, distance);
            for (var i = 0; i < phases.Length; i++)
            {
                if (d <= phases[i].maxRadius)
                {
                    phase = phases[i];
                    return true;
                }
            }

            return false;
        }

        public float GetDamageRatioAtDistance(float distance)
        {
            // Dividing by at least 1 makes an all-zero profile give 0 instead of dividing by zero.
            // With the defaults, 114 damage at distance 6 gives 114 / 500 = 0.228.
            return GetInterpolatedDamageAtDistance(distance) / Mathf.Max(1f, GetMaxDamageValue());
        }

        public float GetRemainingHpRatioAtDistance(float distance)
        {
            if (phases == null || phases.Length == 0)
                return 1f;
            // Outside every phase no damage applies, so full health remains. Inside, distance 6
            // leaves 1 - 0.228 = 0.772.
            if (!TryGetPhaseForDistance(distance, out _))
                return 1f;
            return Mathf.Clamp01(1f - GetDamageRatioAtDistance(distance));
        }

        public float GetInterpolatedDamageAtDistance(float distance)
        {
            if (phases == null || phases.Length == 0)
                return 0f;
            var d = Mathf.Max(0f, distance);
            if (d <= phases[0].maxRadius)
                return phases[0].damage;
            if (d >= GetMaxDamageRadius())
                return 0f;
            // Each pair treats phases[i] as the outer edge and phases[i+1] as the next edge.
            // Distance 6 skips the 2.5–5 pair and falls in 5–7.5, where t = 0.4 and damage =
            // lerp(140, 75, 0.4) = 114, unlike the stepped 75 from TryGetPhaseForDistance.
            for (var i = 0; i < phases.Length - 1; i++)
            {
                var rOuter = phases[i].maxRadius;
                var rInner = phases[i + 1].maxRadius;
                if (d <= rInner)
                {
                    var t = Mathf.InverseLerp(rOuter, rInner, d);
                    var dOuter = (float)phases[i].damage;
                    var dInner = (float)phases[i + 1].damage;
                    return Mathf.Lerp(dOuter, dInner, t);
                }
            }

            return phases[phases.Length - 1].damage;
        }

        public float GetDistanceRatioAtDistance(float distance)
        {
            if (phases == null || phases.Length == 0)
                return 0f;
            // Falls off linearly from 1 at the origin to 0 at the largest phase radius, so
            // distance 7 with the default 14 gives 0.5.
            var maxRadius = GetMaxDamageRadius();
            if (maxRadius <= 0f)
                return 0f;
            var d = Mathf.Max(0f, distance);
            return Mathf.Clamp01(1f - (d / maxRadius));
        }

        /// <summary>Приближение к зоне урона: ближе к эпицентру = краснее.</summary>
        public float GetDangerRatioAtDistance(float distance)
        {
            if (phases == null || phases.Length == 0)
                return 0f;
            var damageRatio = GetDamageRatioAtDistance(distance);
            var distanceRatio = GetDistanceRatioAtDistance(distance);
            // Takes whichever signal is stronger. At distance 6 the distance ratio 1 - 6/14 ≈
            // 0.571 beats the damage ratio 0.228.
            return Mathf.Clamp01(Mathf.Max(damageRatio, distanceRatio));
        }

        public float GetMaxDamageValue()
        {
            if (phases == null || phases.Length == 0)
                return 0f;
            var max = 0f;
            // Scans every phase instead of relying on order, so the result holds for an unsorted
            // array too.
            for (var i = 0; i < phases.Length; i++)
                max = Mathf.Max(max, phases[i].damage);
            return max;
        }

        public float GetMaxDamageRadius()
        {
            if (phases == null || phases.Length == 0)
                return 0f;
            var max = 0f;
            for (var i = 0; i < phases.Length; i++)
                max = Mathf.Max(max, phases[i].maxRadius);
            return max;
        }

        private void OnDrawGizmosSelected()
        {
            if (phases == null || phases.Length == 0) return;
            var origin = GetExplosionOrigin(transform);
            for (var i = 0; i < phases.Length; i++)
            {
                // Colours run from red for the first phase to yellow for the last, and a single
                // phase uses t = 0. Each ring also gets a line along world forward to its radius
                // plus a short vertical tick.
                var t = phases.Length <= 1 ? 0f : (float)i / (phases.Length - 1);
                Gizmos.color = Color.Lerp(
                    new Color(1f, 0.15f, 0.1f, 0.9f),
                    new Color(1f, 0.85f, 0.2f, 0.55f),
                    t);
                Gizmos.DrawWireSphere(origin, phases[i].maxRadius);
                var label = origin + Vector3.forward * phases[i].maxRadius;
                Gizmos.color = Gizmos.color;
                Gizmos.DrawLine(origin, label);
                Gizmos.DrawLine(label, label + Vector3.up * 0.35f);
            }

            Gizmos.color = Color.white;
            Gizmos.DrawSphere(origin, 0.12f);
        }
    }
}
