/*
 * Plays one randomly chosen impact clip, either through the assigned AudioSource or, when none is
 * assigned, as a one-shot through PlayerWeapon at this object's position.
 */
using UnityEngine;
using TallaFen.TS.Player;

namespace TallaFen.TS.Effects
{
    public class HitParticleBehaviour : MonoBehaviour
    {
        public AudioSource SurfaceParticleAudioSource;
        public AudioClip[] SurfaceParticleSoundEffects;

        public void PlayImpactSound()
        {
            if (SurfaceParticleSoundEffects == null || SurfaceParticleSoundEffects.Length == 0)
            {
                return;
            }
            // The integer Random.Range excludes its upper bound, so any index from 0 to Length-1
            // can be chosen.
            var clip = SurfaceParticleSoundEffects[Random.Range(0, SurfaceParticleSoundEffects.Length)];

            if (clip == null)
            {
                return;
            }

            if (SurfaceParticleAudioSource != null)
            {
                SurfaceParticleAudioSource.PlayOneShot(clip);
            }
            else
            {
                PlayerWeapon.PlayDisposableWorldOneShot(clip, 0.9f, transform.position, 1f, 24f);
            }
        }
    }
}
