using TallaFen.TS.Gameplay;
using UnityEngine;

namespace TallaFen.TS.Player
{
    public class PlayerWeapon : MonoBehaviour
    {
        public enum WeaponType
        {
            NoWeapon,
            semi,
            burst,
            auto,
            launcher
        }

        public int WeaponID;
        public string WeaponName;
        public WeaponClass WeaponType1;
        public WeaponType CurrentMode = WeaponType.semi;

        public int Damage = 25;
        public int pelletsPerShot = 1;
        public float WeaponRange = 100f;
        public float FirstModeFireRate = 0.1f;
        public float SecondModeFireRate = 0.1f;
        public float RecoilModifier = 1f;
        public float baseInaccuracyhip = 2f;
        public Vector3 RecoilKickback;
        public Vector3 RecoilRotation;
        public Vector3 WeaponOffset;

        public int ClipSize = 30;
        public int Ammoleft = 30;
        public int Clips = 3;
        public int CurrentWeaponSkinID = -1;
        public bool HasAuthoritativeSkinState;
        public bool isReloading;
        public bool isCurrentlyEquipped;
        public bool Bursting;
        public bool canAim = true;
        public bool BotCanReload = true;

        public PlayerMovementController PlayerMovementController;
        public MeshRenderer[] SkinnedMeshRenderers;
        public GameObject WorldModel;
        public Animator WeaponAnimatorNew;
        public Animator WeaponCharacterAnimatorNew;
        public Camera WeaponCamera;
        public Transform Weaponbarrel;
        public ParticleSystem WeaponShellEject;
        public AudioClip WeaponDrawSound;
        public string FireTrigger = "Fire";
        public string ReloadTrigger = "Reload";
        public string InspectTrigger = "Inspect";
        public string WeaponLayerName = "Weapon";

        public static AudioSource RentFirstPersonFireSource() => null;
        public static void PlayDisposable2DOneShot(AudioClip clip, float volume, Transform parent) { }
        public static void PlayDisposableWorldOneShot(AudioClip clip, float volume, Vector3 position, float minDistance, float maxDistance) { }
        public static void PlayFirstPersonWeaponSfx(AudioClip clip, bool loop, Transform parent) { }
        public static bool IsBombPlantAnimState(Animator animator) => false;
        public static bool IsSceneHierarchyInstance(GameObject go) => go != null && go.scene.IsValid();

        public void WeaponFire() { }
        public void BotWeaponFire() { }
        public void ReloadWeapon() { }
        public bool IsBombWeaponForPlantMode() => WeaponType1 == WeaponClass.Bomb;
        public bool IsDrawAnimationPlaying() => false;
        public bool TryPlayInspectAnimation() => false;
        public bool TryBotThrowGrenade(float holdSeconds, Vector3 aimPoint) => false;
        public void ResetGrenadeThrowState() { }
        public void ResetAimStateForWeaponSwitch() { }
        public void HideWorldModelForSpectator() { }
        public void InitializeWeaponMetadata(int weaponId, Weapon definition) { }
        public void ConfigureForSpectatorMirror(PlayerMovementController movement, PlayerWeaponManager manager) { }
        public void ApplyServerAmmoSnapshot(int ammo, int stash, bool ammoReset, int reloadStart = -1) { }
        public void ApplyServerFireResult(int seq, int pelletIndex, int ammo, bool accepted, string reason, int retryAfterMs) { }
        public void MaintainBombPlantHoldVisual() { }
        public void InterruptBombPlantHoldVisual() { }
        public void PlayNewAnimatorAnimation(string trigger) { }
        public void PlayFireAnimationFromStart() { }
        public void PlayReloadAnimationFromStart() { }
        public void PlayManagedMuzzleFlash() { }
        public void PlaySpectatorBombPlantAnimation() { }
        public void PlaySpectatorGrenadeThrowAnimation(string anim) { }
        public void RefreshCameraFromMovement() { }
        public void RegisterSprayRecoveryListener() { }
        public void UnregisterSprayRecoveryListener() { }
        public void SetNew2027MadSantaStats(bool isSanta) { }
    }
}
