/*
 * Runs one planted bomb in the world. Plant places and orients it, attaches a visual and marks it
 * planted. PlayBeepFromManager, Detonate and Defused then act on that visual, and OnReturnToPool
 * hides everything again. Plant begins by calling OnReturnToPool, so each plant starts from a
 * reset state. The BombManager passed to BindOwner supplies the pitch, sound clips and volume, and
 * fixed defaults apply when no owner is bound.
 */
using UnityEngine;
using TallaFen.TS.Player;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Логика заложенной бомбы в мире. Визуал — в <see cref="PlantedBombVisual"/> (отдельный префаб, Inspector).
    /// </summary>
    public class PlantedBombController : MonoBehaviour
    {
        /// <summary>
        /// bombVisualPrefab takes priority over bombVisualOnThisPrefab. If both are empty, Plant
        /// searches this object's children, including inactive ones.
        /// </summary>
        [Tooltip("Префаб с PlantedBombVisual (flare + explosion) ИЛИ ссылка на компонент в дочернем объекте этого префаба.")]
        [SerializeField] private PlantedBombVisual bombVisualPrefab;
        [SerializeField] private PlantedBombVisual bombVisualOnThisPrefab;
        /// <summary>
        /// These become the min and max distance of the logarithmic 3D rolloff that
        /// EnsureWorldAudio sets up.
        /// </summary>
        [SerializeField] private float _audioMinDistance = 2f;
        [SerializeField] private float _audioMaxDistance = 38f;

        /// <summary>
        /// Holds either a visual on this object or its children, which is reused and only toggled,
        /// or a separately instantiated copy, which is destroyed on teardown. The IsChildOf checks
        /// tell the two apart.
        /// </summary>
        private PlantedBombVisual _visual;
        private AudioSource _audio;
        /// <summary>
        /// May stay null. Every use then falls back to a pitch of 90, a volume of 1 and no clips.
        /// </summary>
        private BombManager _owner;

        /// <summary>Бомба установлена, таймер ещё идёт.</summary>
        public bool IsPlanted { get; private set; }

        /// <summary>Бомба взорвалась.</summary>
        public bool IsDetonated { get; private set; }

        /// <summary>Бомба разминирована — не взорвётся.</summary>
        public bool IsDefused { get; private set; }

        public float PlantTime { get; private set; }
        public Transform Transform { get; private set; }

        void Awake()
        {
            EnsureWorldAudio();
        }

        /// <summary>
        /// Returns at once when a source is already cached. Otherwise it reuses or adds an
        /// AudioSource and makes it fully 3D. Plant calls it too because Awake has not run if the
        /// object was never active.
        /// </summary>
        void EnsureWorldAudio()
        {
            if (_audio != null) return;
            _audio = GetComponent<AudioSource>();
            if (_audio == null)
                _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 1f;
            _audio.rolloffMode = AudioRolloffMode.Logarithmic;
            _audio.minDistance = _audioMinDistance;
            _audio.maxDistance = _audioMaxDistance;
        }

        public void BindOwner(BombManager owner)
        {
            _owner = owner;
        }

        public void Plant(Vector3 position, Quaternion rotation, float detonationSec)
        {
            // Полный сброс перед установкой (пул переиспользует объект)
            OnReturnToPool();

            EnsureWorldAudio();

            float bombYaw = rotation.eulerAngles.y;
            // Only yaw is kept from the caller's rotation, and pitch comes from the owner. For
            // example, yaw 45 with no owner gives GetPlantedBombRotation(45, 90).
            float bombPitch = _owner != null ? _owner.PlantedBombWorldPitchX : 90f;
            rotation = BombManager.GetPlantedBombRotation(bombYaw, bombPitch);

            transform.SetPositionAndRotation(position, rotation);
            Transform = transform;
            PlantTime = Time.time;
            IsPlanted = true;
            IsDetonated = false;
            IsDefused = false;

            var prefab = bombVisualPrefab != null ? bombVisualPrefab : bombVisualOnThisPrefab;
            if (prefab == null)
                prefab = GetComponentInChildren<PlantedBombVisual>(true);

            if (prefab != null)
            {
                // A visual on this object or below it is moved into place. Any other visual is
                // treated as a prefab and instantiated at the plant pose.
                if (prefab.transform == transform || prefab.transform.IsChildOf(transform))
                {
                    _visual = prefab;
                    _visual.transform.SetPositionAndRotation(position, rotation);
                }
                else
                    _visual = Instantiate(prefab, position, rotation);

                // The visual is activated before OnSpawned, which puts it in its idle state: flare
                // shown, explosion hidden, particles stopped.
                _visual.gameObject.SetActive(true);
                _visual.OnSpawned();
            }

            // OnReturnToPool at the top deactivated this object, so it must be switched back on
            // here.
            gameObject.SetActive(true);
            enabled = true;

            Debug.Log($"[BOM_LOGS] PlantedBombController enabled at {position}, visual={_visual != null}");
        }

        /// <summary>
        /// Performs the shared teardown: a child visual is hidden, an instantiated one is
        /// destroyed, the state flags are cleared, and the object and component are disabled.
        /// </summary>
        public void OnReturnToPool()
        {
            if (_visual != null)
            {
                if (_visual.transform.IsChildOf(transform))
                    _visual.gameObject.SetActive(false);
                else
                    Destroy(_visual.gameObject);
                _visual = null;
            }

            gameObject.SetActive(false);
            IsPlanted = false;
            IsDetonated = false;
            IsDefused = false;
            enabled = false;
        }

        /// <summary>Жёлтый бип — только flare, без звука.</summary>
        public void PlayBeepFromManager()
        {
            // Makes no sound; only the flare reacts, and nothing happens when no visual is held.
            _visual?.PlayBeepFlare();
        }

        /// <summary>
        /// The visual is kept rather than removed, so its explosion can keep playing, and IsPlanted
        /// stays true.
        /// </summary>
        public void Detonate()
        {
            if (_visual != null)
                _visual.PlayExplosion();

            AudioClip clip = _owner != null ? _owner.GetExplodeClipForWorld() : null;
            // With a visual, the clip goes through the visual's worldAudio, and nothing plays if
            // that is unassigned. Without a visual, it goes through this object's source.
            if (clip != null)
            {
                if (_visual != null)
                    _visual.PlayWorldOneShot(clip, _owner != null ? _owner.SoundVolume : 1f);
                else if (_audio != null)
                    _audio.PlayOneShot(clip, _owner != null ? _owner.SoundVolume : 1f);
            }

            IsDetonated = true;
            enabled = false;
        }

        /// <summary>
        /// Unlike Detonate, the sound always uses this object's own source, and the visual is
        /// removed immediately.
        /// </summary>
        public void Defused()
        {
            AudioClip clip = _owner != null ? _owner.GetDefuseClipForWorld() : null;
            if (clip != null && _audio != null)
                _audio.PlayOneShot(clip, _owner != null ? _owner.SoundVolume : 1f);

            // OnDefused hides the flare and stops the explosion particles before the visual is
            // hidden or destroyed.
            _visual?.OnDefused();

            if (_visual != null)
            {
                if (_visual.transform.IsChildOf(transform))
                    _visual.gameObject.SetActive(false);
                else
                    Destroy(_visual.gameObject);
                _visual = null;
            }

            // IsPlanted is left true, so callers must check IsDefused to tell a defused bomb
            // apart.
            IsDefused = true;
            enabled = false;
        }

        /// <summary>
        /// Destroys whatever visual is still held, so an instantiated copy does not outlive this
        /// bomb.
        /// </summary>
        private void OnDestroy()
        {
            if (_visual != null)
                Destroy(_visual.gameObject);
        }
    }
}
