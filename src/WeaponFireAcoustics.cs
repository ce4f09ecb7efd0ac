/*
 * Plays a first-person weapon shot that adapts to its surroundings. Rays cast from the listener
 * estimate how enclosed or outdoor the space is. Those two numbers drive a reverb and low-pass
 * setup on a rented audio source, and a delayed, muffled echo off the nearest surface. Very loud
 * clips are turned down first, using a peak value that is cached per clip. Echoes play on a hidden
 * persistent helper object, because a static class cannot run coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using UnityEngine;

public static class WeaponFireAcoustics
{
    private static int ResolveProbeMask(LayerMask gmMask)
    {
        // A zero mask from the GameManager falls back to Unity's default raycast layers. The
        // Player and PlayerHitbox bits are then cleared so probes pass through the shooter's own
        // colliders. A layer name that does not exist returns -1 and is skipped.
        int mask = gmMask.value != 0 ? gmMask.value : Physics.DefaultRaycastLayers;
        int playerLayer = LayerMask.NameToLayer("Player");
        int hitboxLayer = LayerMask.NameToLayer("PlayerHitbox");
        if (playerLayer >= 0) mask &= ~(1 << playerLayer);
        if (hitboxLayer >= 0) mask &= ~(1 << hitboxLayer);
        return mask;
    }

    private struct AcousticSpace
    {
        public float enclosure;
        public float outdoor;
        public float nearestWallDist;
    }

    private static readonly Vector3[] CardinalDirs =
    {
        Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
    };

    private static readonly Vector3[] ExtraProbeDirs =
    {
        Vector3.up,
        Vector3.down,
        new Vector3(1f, 0.15f, 1f).normalized,
        new Vector3(-1f, 0.15f, 1f).normalized,
    };

    public static void PlayFirstPersonShot(AudioClip clip, float volume, Vector3 shotOrigin, Transform listener)
    {
        if (clip == null) return;

        GameManager gm = GameManager.instance;
        // Attenuation comes before the reflection is scheduled, so the echo inherits the reduced
        // volume, but not the 0.05–3.5 clamp applied below.
        volume = ApplyLoudClipAttenuation(clip, volume, gm);

        AudioSource src = TallaFen.TS.Player.PlayerWeapon.RentFirstPersonFireSource();
        if (src == null) return;

        // The space is measured at the listener when one is given, because that is where the sound
        // is heard, and at the muzzle otherwise.
        AcousticSpace space = AnalyzeAcousticSpace(listener != null ? listener.position : shotOrigin, gm);
        ConfigureRoomReverb(src, space, gm);

        float clipVol = Mathf.Clamp(volume, 0.05f, 3.5f);
        src.PlayOneShot(clip, clipVol);

        if (gm != null && gm.FireAcousticsReflectionsEnabled)
            ScheduleWallReflection(clip, volume, space, gm);
    }

    private static AcousticSpace AnalyzeAcousticSpace(Vector3 pos, GameManager gm)
    {
        float maxRay = gm != null ? gm.FireAcousticsMaxRayDistance : 28f;
        int mask = ResolveProbeMask(gm != null ? gm.FireAcousticsLayerMask : (LayerMask)~0);

        // Starts at the ray length, so a direction with no hit never lowers it, and with no hits
        // at all it stays equal to maxRay.
        float nearestWallDist = maxRay;
        float[] cardinalDist = new float[4];

        for (int i = 0; i < CardinalDirs.Length; i++)
        {
            float d = RayDistance(pos, CardinalDirs[i], maxRay, mask);
            cardinalDist[i] = d;
            if (d < nearestWallDist) nearestWallDist = d;
        }

        float upDist = RayDistance(pos, Vector3.up, maxRay, mask);
        float downDist = RayDistance(pos, Vector3.down, maxRay, mask);
        // Up is in ExtraProbeDirs, so ceiling height and the two raised diagonals also count
        // toward nearestWallDist.
        for (int i = 0; i < ExtraProbeDirs.Length; i++)
        {
            if (ExtraProbeDirs[i] == Vector3.down) continue;
            float d = RayDistance(pos, ExtraProbeDirs[i], maxRay, mask);
            if (d < nearestWallDist) nearestWallDist = d;
        }

        bool openSky = upDist >= 8.5f;
        bool wallFB = cardinalDist[0] < 6.5f && cardinalDist[1] < 6.5f;
        bool wallRL = cardinalDist[2] < 6.5f && cardinalDist[3] < 6.5f;

        float enclosure = 0f;
        // Walls count only when both opposite rays hit within 6.5 units, and the closer one sets
        // the weight. Example: front 2 and back 3 give span 1 − 2/6.5 ≈ 0.69, which adds about
        // 0.33.
        if (wallFB)
        {
            float span = 1f - Mathf.Min(cardinalDist[0], cardinalDist[1]) / 6.5f;
            enclosure += span * 0.48f;
        }
        if (wallRL)
        {
            float span = 1f - Mathf.Min(cardinalDist[2], cardinalDist[3]) / 6.5f;
            enclosure += span * 0.48f;
        }

        float lowCeiling = 0f;
        // A low ceiling adds weight only when floor and roof are both near. With the ceiling 3
        // units up, it adds (1 − 3/8.5) × 0.38 ≈ 0.25.
        if (!openSky && downDist < 4.5f)
            lowCeiling = (1f - Mathf.Clamp01(upDist / 8.5f)) * 0.38f;

        enclosure = Mathf.Clamp01(enclosure + lowCeiling);

        int openClear = 0;
        for (int i = 0; i < cardinalDist.Length; i++)
        {
            if (cardinalDist[i] >= 10.400001f) openClear++;
        }

        float outdoor = 0f;
        // With open sky, outdoor is 0.35 plus 0.16 for each cardinal ray clear past about 10.4
        // units, so four clear rays give 0.99. Enclosure is then cut hardest where the walls are
        // least paired.
        if (openSky)
        {
            outdoor = Mathf.Clamp01(0.35f + openClear * 0.16f);
            if (wallFB && wallRL)
                enclosure *= 0.55f;
            else if (wallFB || wallRL)
                enclosure *= 0.22f;
            else
                enclosure = 0f;
        }

        if (!wallFB && !wallRL)
        {
            int near = 0;
            for (int i = 0; i < cardinalDist.Length; i++)
                if (cardinalDist[i] < 6.5f) near++;
            // With no opposing wall pair, the remaining enclosure is almost removed: one or no
            // nearby walls keep 8%, and two or more keep 18%.
            enclosure *= near <= 1 ? 0.08f : 0.18f;
        }

        return new AcousticSpace
        {
            enclosure = enclosure,
            outdoor = outdoor,
            nearestWallDist = nearestWallDist,
        };
    }

    private static float RayDistance(Vector3 pos, Vector3 dir, float maxDist, int maskVal)
    {
        if (Physics.Raycast(pos, dir, out RaycastHit hit, maxDist, maskVal, QueryTriggerInteraction.Ignore))
            return hit.distance;
        return maxDist;
    }

    private static void ConfigureRoomReverb(AudioSource src, AcousticSpace space, GameManager gm)
    {
        if (src == null) return;

        AudioReverbFilter reverb = src.GetComponent<AudioReverbFilter>();
        if (reverb == null)
            reverb = src.gameObject.AddComponent<AudioReverbFilter>();

        // Rented sources are reused, so both filters are switched off explicitly here; otherwise
        // settings from an earlier shot would carry over.
        if (gm == null || !gm.FireAcousticsRoomReverbEnabled)
        {
            reverb.enabled = false;
            SetOptionalLowPass(src, false, 22000f);
            return;
        }

        // Outdoor openness reduces the reverb amount. Example: enclosure 0.58 indoors gives mix
        // 0.58, room ≈ −776 and decay ≈ 0.64 seconds. Below 0.16, reverb is treated as inaudible
        // and skipped.
        float mix = space.enclosure * (1f - space.outdoor * 0.82f);
        if (mix < 0.16f)
        {
            reverb.enabled = false;
            SetOptionalLowPass(src, false, 22000f);
            return;
        }

        reverb.enabled = true;
        reverb.reverbPreset = AudioReverbPreset.User;

        float t = Mathf.Clamp01(mix);
        reverb.room = Mathf.RoundToInt(Mathf.Lerp(-1400f, -320f, t));
        reverb.roomHF = Mathf.RoundToInt(Mathf.Lerp(-3200f, -650f, t));
        reverb.decayTime = Mathf.Lerp(0.22f, 0.95f, t);
        reverb.reflectionsLevel = Mathf.RoundToInt(Mathf.Lerp(-5500f, -1400f, t));
        reverb.reverbLevel = Mathf.RoundToInt(Mathf.Lerp(-6000f, -520f, t));
        reverb.dryLevel = Mathf.RoundToInt(Mathf.Lerp(0f, -6f, t));
        reverb.diffusion = Mathf.Lerp(35f, 82f, t);
        reverb.density = Mathf.Lerp(25f, 75f, t);

        bool applyOutdoorMuffle = space.outdoor > 0.25f && mix > 0.16f;
        // Muffling is added only for fairly open spaces, and its cutoff falls from 11.5 kHz toward
        // 7.5 kHz as outdoor approaches 1.
        SetOptionalLowPass(src, applyOutdoorMuffle, applyOutdoorMuffle
            ? Mathf.Lerp(11500f, 7500f, space.outdoor)
            : 22000f);
    }

    private static void SetOptionalLowPass(AudioSource src, bool enable, float cutoff)
    {
        if (src == null) return;

        AudioLowPassFilter lp = src.GetComponent<AudioLowPassFilter>();
        if (!enable)
        {
            if (lp != null) lp.enabled = false;
            return;
        }

        // The filter component is created only when it is turned on. After that it is reused and
        // just toggled.
        if (lp == null)
            lp = src.gameObject.AddComponent<AudioLowPassFilter>();

        lp.enabled = true;
        lp.cutoffFrequency = Mathf.Clamp(cutoff, 1200f, 22000f);
        lp.lowpassResonanceQ = 1f;
    }

    private static void ScheduleWallReflection(AudioClip clip, float volume, AcousticSpace space, GameManager gm)
    {
        if (clip == null || gm == null) return;

        float maxRay = gm.FireAcousticsMaxRayDistance;
        // A distance near maxRay means nothing was hit, and a surface closer than 1.2 units would
        // blend into the dry shot, so both cases produce no echo.
        if (space.nearestWallDist >= maxRay * 0.9f || space.nearestWallDist < 1.2f)
            return;

        // The delay is the round-trip travel time. A wall 5 units away at a speed of 343 gives
        // 10/343 ≈ 0.029 seconds, which the 0.03 floor raises.
        float delay = Mathf.Clamp(
            space.nearestWallDist * 2f / Mathf.Max(1f, gm.FireAcousticsSpeedOfSound),
            0.03f,
            gm.FireAcousticsMaxReflectionDelay);

        // The echo fades linearly out to 20 units. A wall at 5 units keeps 75%, and full outdoor
        // openness removes another 45%.
        float wallProximity = 1f - Mathf.Clamp01(space.nearestWallDist / 20f);
        float outdoorLoss = 1f - space.outdoor * 0.45f;
        float gain = gm.FireAcousticsReflectionGain * wallProximity * outdoorLoss;
        if (gain < 0.05f) return;

        FireAcousticsRunner.Schedule(delay, clip, volume * gain, space.outdoor);
    }

    private sealed class FireAcousticsRunner : MonoBehaviour
    {
        private static FireAcousticsRunner _instance;

        /// <summary>
        /// Built lazily on first use and kept across scene loads. Unity's null check also catches a
        /// destroyed instance, which then gets rebuilt.
        /// </summary>
        private static void Ensure()
        {
            if (_instance != null) return;

            GameObject go = new GameObject("FireAcousticsRunner");
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FireAcousticsRunner>();
        }

        public static void Schedule(float delay, AudioClip clip, float volume, float outdoor)
        {
            Ensure();
            _instance.StartCoroutine(PlayReflection(delay, clip, volume, outdoor));
        }

        private static IEnumerator PlayReflection(float delay, AudioClip clip, float volume, float outdoor)
        {
            if (delay > 0.01f)
                yield return new WaitForSeconds(delay);

            AudioSource reflectionSrc = TallaFen.TS.Player.PlayerWeapon.RentFirstPersonFireSource();
            if (reflectionSrc == null || clip == null) yield break;

            // The echo reuses a pooled source, so any reverb left on it is switched off to keep
            // the echo dry. The echo is then darkened further as the space gets more open.
            AudioReverbFilter reverb = reflectionSrc.GetComponent<AudioReverbFilter>();
            if (reverb != null) reverb.enabled = false;

            WeaponFireAcoustics.SetOptionalLowPass(reflectionSrc, true, Mathf.Lerp(5200f, 3400f, outdoor));

            float clipVol = Mathf.Clamp(volume, 0.02f, 1.2f);
            reflectionSrc.PlayOneShot(clip, clipVol);
        }
    }

    private static readonly Dictionary<int, float> ClipPeakCache = new Dictionary<int, float>();

    private static float ApplyLoudClipAttenuation(AudioClip clip, float volume, GameManager gm)
    {
        if (gm == null || clip == null) return volume;
        float peak = GetClipPeak(clip);
        if (peak >= gm.LoudFireClipPeakThreshold)
            return volume * gm.LoudFireClipAttenuation;
        return volume;
    }

    private static float GetClipPeak(AudioClip clip)
    {
        int id = clip.GetInstanceID();
        if (ClipPeakCache.TryGetValue(id, out float cached))
            return cached;

        // Reads at most 22050 interleaved samples from the start of the clip. The result is cached
        // forever by instance ID, except for an empty clip, which returns 0 without caching.
        int sampleCount = Mathf.Min(clip.samples * clip.channels, 22050);
        if (sampleCount <= 0) return 0f;

        float[] buf = new float[sampleCount];
        clip.GetData(buf, 0);

        float peak = 0f;
        for (int i = 0; i < buf.Length; i++)
            peak = Mathf.Max(peak, Mathf.Abs(buf[i]));

        ClipPeakCache[id] = peak;
        return peak;
    }
}
