/*
 * Drives the bomb's beep flare and explosion effects. The flare root is normally shown. Each beep
 * hides it for beepFlareDuration seconds, and Update shows it again once Time.time reaches the
 * stored deadline. PlayExplosion hides the flare and restarts the assigned explosion particles,
 * or, when none are assigned, every child particle system except one on the flare root itself.
 * Awake and OnSpawned apply the same idle state, so a reused visual starts from scratch.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Визуал бомбы: отдельный префаб в Inspector — вложенные <b>Light</b>/<b>ParticleSystem</b> (вспышка на бип),
    /// назначьте корень в <see cref="beepFlareRoot"/>; корень взрыва — в <see cref="explosionRoot"/>.
    /// </summary>
    public class PlantedBombVisual : MonoBehaviour
    {
        [Tooltip("Light / ParticleSystem / объект — вспыхивает на каждый бип")]
        [SerializeField] private GameObject beepFlareRoot;
        /// <summary>
        /// For example, a beep at Time.time 10.0 hides the flare until the first Update at or after
        /// 10.12.
        /// </summary>
        [SerializeField] private float beepFlareDuration = 0.12f;

        [SerializeField] private ParticleSystem[] explosionParticles;
        [SerializeField] private GameObject explosionRoot;
        /// <summary>
        /// Optional; PlayWorldOneShot does nothing without it.
        /// </summary>
        [SerializeField] private AudioSource worldAudio;

        /// <summary>
        /// These are looked up on the flare root first, then among its children including inactive
        /// ones. Either may stay null.
        /// </summary>
        private Light _flareLight;
        private ParticleSystem _flarePs;
        /// <summary>
        /// A value of 0 means no restore is pending. A positive value is the time at which Update
        /// shows the flare again.
        /// </summary>
        private float _flareOffTime;

        void Awake()
        {
            CacheFlare();
            SetFlareActive(true);
            if (explosionRoot != null)
                explosionRoot.SetActive(false);
            StopExplosionParticles();
        }

        void CacheFlare()
        {
            if (beepFlareRoot == null)
                return;

            _flareLight = beepFlareRoot.GetComponent<Light>();
            if (_flareLight == null)
                _flareLight = beepFlareRoot.GetComponentInChildren<Light>(true);

            _flarePs = beepFlareRoot.GetComponent<ParticleSystem>();
            if (_flarePs == null)
                _flarePs = beepFlareRoot.GetComponentInChildren<ParticleSystem>(true);
        }

        void Update()
        {
            // Zeroing the deadline ensures one beep causes exactly one restore.
            if (_flareOffTime > 0f && Time.time >= _flareOffTime)
            {
                _flareOffTime = 0f;
                SetFlareActive(true);
            }
        }

        public void OnSpawned()
        {
            SetFlareActive(true);
            if (explosionRoot != null)
                explosionRoot.SetActive(false);
            StopExplosionParticles();
        }

        /// <summary>Вспышка на каждый жёлтый бип.</summary>
        public void PlayBeepFlare()
        {
            if (beepFlareRoot == null)
                return;

            SetFlareActive(false);
            // A beep before the previous deadline simply pushes the deadline later.
            _flareOffTime = Time.time + beepFlareDuration;
        }

        void SetFlareActive(bool on)
        {
            if (beepFlareRoot == null)
                return;

            // Hiding stops and clears the flare particles. Showing re-enables only the root and
            // the light and never calls Play on the particles.
            if (!on)
            {
                if (_flareLight != null)
                    _flareLight.enabled = false;
                if (_flarePs != null)
                    _flarePs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                beepFlareRoot.SetActive(false);
            }
            else
            {
                beepFlareRoot.SetActive(true);
                if (_flareLight != null)
                    _flareLight.enabled = true;
            }
        }

        public void PlayExplosion()
        {
            SetFlareActive(false);
            if (explosionRoot != null)
                explosionRoot.SetActive(true);

            // When the list is empty, the fallback restarts every ParticleSystem under this
            // object, inactive ones included, but skips one sitting directly on beepFlareRoot.
            if (explosionParticles == null || explosionParticles.Length == 0)
            {
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    if (ps.gameObject == beepFlareRoot) continue;
                    ps.Clear(true);
                    ps.Play(true);
                }
                return;
            }

            foreach (var ps in explosionParticles)
            {
                if (ps == null) continue;
                ps.Clear(true);
                ps.Play(true);
            }
        }

        /// <summary>Разминирование — без взрыва, убрать flare и взрывные эффекты.</summary>
        public void OnDefused()
        {
            SetFlareActive(false);
            StopExplosionParticles();
        }

        /// <summary>
        /// Only the assigned list is stopped; the systems used by the fallback are left untouched.
        /// </summary>
        void StopExplosionParticles()
        {
            if (explosionParticles == null)
                return;
            foreach (var ps in explosionParticles)
            {
                if (ps != null)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>Звук в мире (рядом с flare).</summary>
        public void PlayWorldOneShot(AudioClip clip, float volume)
        {
            if (clip == null) return;
            if (worldAudio != null)
                worldAudio.PlayOneShot(clip, volume);
        }
    }
}
