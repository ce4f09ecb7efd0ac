/*
 * Third-person weapon model plus serializable scope data. On enable, the weapon applies default
 * material quality. It can move its whole hierarchy onto one render layer. It also supplies the
 * points used for sound, muzzle flash and bullet tracers: the muzzle-flash transform, a named
 * barrel child, or its own transform. Effects are spawned through GameManager and BulletTracerFx,
 * and each receives a flag for whether WeaponHoldType equals 1.
 */
using System;
using UnityEngine;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Player
{
    [System.Serializable]
    public class WeaponAttachment
    {
        public WeaponScope[] WeaponScopes;
        
    }
    [System.Serializable]
    public class WeaponScope
    {
        public string ScopeName;
        public Vector3 WeaponScopeOffset;
        public GameObject ScopeOverlay;
        public GameObject ScopeModel;
        public Transform ScopePos;
        public int ScopeFieldOfView;
        public float ScopeAimSpeedModifier = 1f;
    }

    public class ThirdPersonWeapon : MonoBehaviour
    {

        public Transform LeftHandTransform;
        public Transform RightHandTransform;
        public bool IgnoreLeftHandRotation = true;
        public ParticleSystem MuzzleFlash;
        
        public int WeaponHoldType;

        private void OnEnable()
        {
            SkinPbrUtility.ApplyDefaultMaterialQuality(gameObject);
        }

        public void SetWorldRenderLayer(int layer)
        {
            // A negative layer, such as -1, means "leave layers unchanged".
            if (layer < 0)
                return;
            SetLayerRecursively(transform, layer);
        }

        /// <summary>
        /// Visits the whole subtree depth-first, including inactive children.
        /// </summary>
        static void SetLayerRecursively(Transform current, int layer)
        {
            current.gameObject.layer = layer;
            for (int i = 0; i < current.childCount; i++)
                SetLayerRecursively(current.GetChild(i), layer);
        }

        public Vector3 GetSoundWorldPosition()
        {
            // Fallback order is MuzzleFlash, then the barrel child, then this object's own
            // position.
            Transform anchor = MuzzleFlash != null ? MuzzleFlash.transform : WeaponbarrelFallback();
            return anchor != null ? anchor.position : transform.position;
        }

        public void PlayManagedMuzzleFlash()
        {
            bool holstered = WeaponHoldType == 1;
            // Unlike the sound position, this falls straight back to this transform without trying
            // the barrel.
            Transform anchor = MuzzleFlash != null ? MuzzleFlash.transform : transform;
            GameManager.SpawnWeaponMuzzleFlash(anchor.position, anchor.forward, holstered);
        }

        public void PlayBulletTracer(float range, LayerMask mask, Vector3 aimDirection)
        {
            if (!BulletTracerFx.ShouldShowTracers()) return;

            Vector3 from = (MuzzleFlash != null ? MuzzleFlash.transform : transform).position;
            Vector3 dir = aimDirection;
            // A near-zero aim (length below 0.01) falls back to the barrel's forward, then to this
            // object's forward.
            if (dir.sqrMagnitude < 0.0001f && WeaponbarrelFallback() != null)
                dir = WeaponbarrelFallback().forward;
            if (dir.sqrMagnitude < 0.0001f)
                dir = transform.forward;
            dir.Normalize();

            // The drawn length is at least 1 unit. The raycast still uses the raw range, so with
            // range 0.5 the tracer is 1 unit long unless something is hit within 0.5.
            Vector3 to = from + dir * Mathf.Max(1f, range);
            // Triggers are ignored, so tracers stop only at solid colliders in the mask.
            if (Physics.Raycast(from, dir, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore))
                to = hit.point;

            BulletTracerFx.Spawn(from, to, false, WeaponHoldType == 1);
        }

        Transform WeaponbarrelFallback()
        {
            // Searches direct children by name, trying "Weaponbarrel" first and then "Barrel";
            // returns null if neither exists.
            Transform t = transform.Find("Weaponbarrel");
            if (t == null)
                t = transform.Find("Barrel");
            return t;
        }
    }
}
