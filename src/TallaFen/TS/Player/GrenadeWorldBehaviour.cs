/*
 * Keeps a thrown grenade's solid colliders switched off until it is released, then turns them back
 * on to their original states. Awake snapshots every child collider and whether it was enabled,
 * then disables the non-trigger ones. EnableThrownWorldCollisions restores them from that
 * snapshot. Trigger colliders are left alone throughout. The fuse, smoke, effect and scale
 * settings are only stored here.
 */
using UnityEngine;

namespace TallaFen.TS.Player
{
    public class GrenadeWorldBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Parallel to _colliderEnabledStates: index i of one array matches index i of the other.
        /// </summary>
        private Collider[] _worldColliders;
        private bool[] _colliderEnabledStates;

        public GrenadeKind Kind = GrenadeKind.HE;

        [Tooltip("HE/Flash: секунды после броска до взрыва. Smoke: отсчёт ПОСЛЕ того как граната лежит на полу (CS2).")]
        public float FuseSeconds = 3f;

        [Tooltip("Smoke: сколько секунд граната должна лежать на полу неподвижно, прежде чем начнётся отсчёт FuseSeconds.")]
        public float SmokeGroundSettleSeconds = 0.55f;

        [Tooltip("Сколько секунд держать дымовой VFX (частицы обрезаются по этому лимиту).")]
        public float SmokeVfxSeconds = 12f;

        [Tooltip("HE: взрыв, Flash: вспышка, Smoke: облако дыма.")]
        public GameObject DetonationVfxPrefab;

        public AudioClip DetonationSound;
        public float DetonationSoundVolume = 1f;

        [Tooltip("Фиксированный масштаб брошенной гранаты (1 = как в префабе). Без роста со временем.")]
        public float ThrownWorldScale = 1.45f;

        /// <summary>
        /// The snapshot must be taken before disabling, or the saved states would all read false
        /// and the restore would leave the colliders off.
        /// </summary>
        private void Awake()
        {
            CacheWorldColliders();
            for (int i = 0; i < _worldColliders.Length; i++)
            {
                var c = _worldColliders[i];
                if (!c.isTrigger)
                    c.enabled = false;
            }
        }

        private void CacheWorldColliders()
        {
            // The snapshot is taken only once, so later calls cannot overwrite it with the
            // disabled states.
            if (_worldColliders != null) return;
            // Passing true also collects colliders on inactive children.
            _worldColliders = GetComponentsInChildren<Collider>(true);
            _colliderEnabledStates = new bool[_worldColliders.Length];
            for (int i = 0; i < _worldColliders.Length; i++)
                _colliderEnabledStates[i] = _worldColliders[i].enabled;
        }

        public void EnableThrownWorldCollisions()
        {
            CacheWorldColliders();
            for (int i = 0; i < _worldColliders.Length; i++)
            {
                var col = _worldColliders[i];
                // Skips entries that have been destroyed since they were cached, and skips
                // triggers, which were never disabled.
                if (col != null && !col.isTrigger)
                    col.enabled = _colliderEnabledStates[i];
            }
        }
    }
}
